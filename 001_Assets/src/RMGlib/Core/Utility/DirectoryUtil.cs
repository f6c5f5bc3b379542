using System.IO;

namespace RMGlib.Core.Utility
{
    public static class DirectoryUtil
    {
        /// <summary>
        /// Copies the folder with all its files and sub-folders, creating the target as needed and
        /// overwriting files already there.
        /// </summary>
        public static void copyToDirectory(string sourceDirectory, string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);

            foreach (var file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDirectory))
            {
                copyToDirectory(directory, Path.Combine(targetDirectory, Path.GetFileName(directory)));
            }
        }
    }
}
