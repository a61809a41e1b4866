using System;
using System.Diagnostics;        // For Trace type
using System.Diagnostics.CodeAnalysis;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    // Requests a device reboot
    internal interface IRebootHelper
    {
        /// <summary>
        /// Both PreconditionCheck and Install take this helper, so either step can ask for a reboot
        /// through it. The method returns nothing, so the updater gets no result back from the
        /// request and cannot tell whether the reboot was granted.
        /// </summary>
        void RequestReboot();
    }

    // Abstract the updater instance
    internal interface IUpdater : IDisposable
    {
        /// <summary>
        /// Precondition check.
        /// </summary>
        /// <remarks>
        /// This method checks the following preconditions:
        /// - if device design supports PostpondReboot
        /// - if the package applies to the device
        ///
        ///	If no precondition error is found the method calls
        ///	the DeviceController.DoApplicationShutdown() method to prepare
        ///	executions of the next operation (e.g. mounting the CompactFlash).
        ///	
    	/// </remarks>
        /// <param name="rebootHelper"></param>
        void PreconditionCheck( IRebootHelper rebootHelper );           // may throw UpdaterException

        /// <summary>
        /// Install the given package to the device.
        /// </summary>
        /// <remarks>
        /// Call is blocking and may expect asynchonous update progress issues
        ///	provided by the ProgressEventHander event property. 
        /// </remarks>
        /// <param name="rebootHelper"></param>
        void Install( IRebootHelper rebootHelper );         // may throw UpdaterException
    };
}
