/*
 * Bundles each file directly in the consumable history directory into one zip per base name and
 * moves those zips to a destination. GetGroupedFileNames groups the paths by name without
 * extension. CreateZipFilesFrom lazily writes one archive per group next to the source files.
 * PackEntireHistory moves each archive as soon as it is yielded, so each zip is built and moved
 * before the next one is created.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Ionic.Utils.Zip;

namespace Telbezo.Evdavia.Update
{
    /// <summary>
    /// Packs files of the consumable history.
    /// Files with the same name but different extensions will be packed together.
    /// </summary>
    class ConsumableHistoryBackupHelper
    {
        private readonly string _consumableHistoryPath;

        public ConsumableHistoryBackupHelper(string consumableHistoryPath)
        {
            _consumableHistoryPath = consumableHistoryPath;
        }

        /// <summary>
        /// Moves packed files to the given destination path.
        /// </summary>
        public void PackEntireHistory(string destination)
        {
            // A missing history directory yields no groups, so nothing is written or moved.
            var groupedFileNames = GetGroupedFileNames();

            var zipFiles = CreateZipFilesFrom(groupedFileNames);

            foreach (var zipFile in zipFiles)
            {
                File.Move(zipFile, Path.Combine(destination, Path.GetFileName(zipFile)));
            }
        }

        private IEnumerable<string> CreateZipFilesFrom(IEnumerable<IGrouping<string, string>> groupedFiles)
        {
            foreach (var group in groupedFiles)
            {
                // For example, log1.txt and log1.dat both have key log1 and go into log1.zip; an
                // existing zip of that name is deleted first.
                var zipFile = Path.Combine(_consumableHistoryPath, group.Key + ".zip");
                if (File.Exists(zipFile))
                {
                    File.Delete(zipFile);
                }

                using (var zip = new ZipFile(zipFile))
                {
                    foreach (var fileName in group)
                    {
                        zip.AddFile(fileName, string.Empty);
                        zip.Save();
                    }
                }
                yield return zipFile;
            }
        }

        internal IEnumerable<IGrouping<string, string>> GetGroupedFileNames()
        {
            if (!Directory.Exists(_consumableHistoryPath))
                return Enumerable.Empty<IGrouping<string, string>>();

            var fileNames = Directory.GetFiles(_consumableHistoryPath).ToList();
            return fileNames.GroupBy(Path.GetFileNameWithoutExtension);
        }
    }
}
