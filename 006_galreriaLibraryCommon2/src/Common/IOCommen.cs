/*
 * Lists the immediate subdirectories of a root directory, as full paths or, when AOnlySubPath is
 * true, as bare folder names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class IOCommen
    {
        public static IEnumerable<String> GetAllSubDirectories(String ARootDirectory, Boolean AOnlySubPath)
        {
            // get sub directories
            String[] lAllDirectories = Directory.EnumerateDirectories(ARootDirectory).Where(dirName => (File.GetAttributes(dirName) & FileAttributes.Directory) == FileAttributes.Directory).ToArray();

            if (!AOnlySubPath)
            {
                return lAllDirectories;
            }

            // Path.GetFileName takes the last path segment, so a full path such as root/a/b yields
            // just b.
            return lAllDirectories.Select(dirName => Path.GetFileName(dirName));
        }
    }
}
