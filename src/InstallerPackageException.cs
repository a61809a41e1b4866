/*
 * Subclass of UpdaterException that adds no members. Each constructor, including the parameterless
 * one, reaches the base constructors, so their cleanup and the Win32 error suffix apply here too.
 */
using System;

namespace Telbezo.Evdavia.Update
{
    public class InstallerPackageException : UpdaterException
    {
        public InstallerPackageException()
        {
        }


        public InstallerPackageException(string message)
            : base(message)
        {
        }


        public InstallerPackageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
