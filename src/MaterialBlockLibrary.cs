using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DentalNesting
{
    /// <summary>
    /// The blank library: the folder (ApplicationSettings.MaterialBlockLibraryDir) that holds one
    /// file per blank, nested or not. Its entries are MaterialBlockLibraryEntry objects.
    /// </summary>
    public class MaterialBlockLibrary
    {
        /// <summary>
        /// The extensions of blank files, lower case with the dot: the mesh formats, ".nest", ".zzn"
        /// and the configured blank, queue and crypto extensions.
        /// </summary>
        public static HashSet<string> SupportedFileExtensionsLowerCase
        {
            get
            {
                var extensions = new HashSet<string> { ".nest", ".zzn", ".obj", ".stl", ".off", ".eoff" };
                var settings = DentalData.Config.ApplicationSettings;
                foreach (string ext in new[] { settings.NestingDefaultMaterialBlockFileNameExtension, settings.NestingDefaultQueueFileNameExtension, settings.NestingCryptoExtension })
                {
                    if (string.IsNullOrWhiteSpace(ext))
                        continue;
                    string e = ext.Trim().ToLowerInvariant();
                    extensions.Add(e.StartsWith(".") ? e : "." + e);
                }
                return extensions;
            }
        }

        public static bool IsSupportedMaterialBlockFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            try
            {
                return SupportedFileExtensionsLowerCase.Contains(Path.GetExtension(fileName).ToLowerInvariant());
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the blank the file name it is written to by default: the descriptor's name scheme
        /// (SuggestedNameScheme) filled in, else "ID_date_time", with the blank extension, in the
        /// blank library folder (or the folder of the blank's current file when no library is
        /// configured). An existing file or one being written gets "_2", "_3", ... added. Throws
        /// PathTooLongException for a name that does not fit.
        /// </summary>
        /// <param name="createDirectoryIfMissing">Creates the target folder when it does not exist.</param>
        /// <param name="now">The time the name is made for.</param>
        public static string ApplyWriteNestingDefaultFileNameWithIndexInDuplicateCases(MaterialBlock materialBlock, bool createDirectoryIfMissing, DateTime now)
        {
            if (materialBlock == null)
                throw new ArgumentNullException(nameof(materialBlock));

            string directory = DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir;
            if (string.IsNullOrWhiteSpace(directory))
                directory = string.IsNullOrEmpty(materialBlock.FileName) ? null : Path.GetDirectoryName(materialBlock.FileName);
            if (string.IsNullOrWhiteSpace(directory))
                throw new DirectoryNotFoundException("No folder for the blank file (MaterialBlockLibraryDir is not set)");
            directory = DentalData.Config.ApplicationSettings.ReplaceEnvironmentPlaceHoldersInPath(directory.Trim(), false, "MaterialBlockLibraryDir");
            if (!Directory.Exists(directory))
            {
                if (!createDirectoryIfMissing)
                    throw new DirectoryNotFoundException(directory);
                Directory.CreateDirectory(directory);
            }

            MaterialBlockTypeDescriptor desc = materialBlock.MaterialDescriptorInstance;
            if (desc == null && !string.IsNullOrEmpty(materialBlock.MaterialDescriptor) && Nesting.MaterialBlockTypeProvider != null)
                desc = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(materialBlock.MaterialDescriptor);
            string scheme = desc != null ? desc.SuggestedNameScheme : DentalData.Config.ApplicationSettings.NestingBlockSuggestedNameSchemeDefault;

            string name = FillNameScheme(scheme, materialBlock, now);
            if (string.IsNullOrWhiteSpace(name))
                name = FillNameScheme("%%MaterialBlockID_%%Date_%%Time", materialBlock, now);
            name = ValidFileName(name);
            if (string.IsNullOrEmpty(name))
                name = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

            string extension = Nesting.DefaultMaterialBlockFileNameExtension(materialBlock.IsConfidential);
            string fileName = Path.GetFullPath(Path.Combine(directory, name + extension));
            for (int index = 2; File.Exists(fileName) || File.Exists(FileSystemMaterialBlockWriteLock.LockFileNameFor(fileName)); index++)
                fileName = Path.GetFullPath(Path.Combine(directory, name + "_" + index.ToString(CultureInfo.InvariantCulture) + extension));

            materialBlock.FileName = fileName;
            return fileName;
        }

        /// <summary>
        /// Replaces the tokens %%MaterialBlockID, %%MaterialDescriptor, %%MaterialColor,
        /// %%MaterialBlockLotNr, %%Date (yyyyMMdd) and %%Time (HHmmss); empty values are dropped.
        /// </summary>
        static string FillNameScheme(string scheme, MaterialBlock materialBlock, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(scheme))
                return null;
            return scheme
                .Replace("%%MaterialBlockID", materialBlock.MaterialBlockID ?? "")
                .Replace("%%MaterialBlockLotNr", materialBlock.MaterialBlockLotNr ?? "")
                .Replace("%%MaterialDescriptor", materialBlock.MaterialDescriptor ?? "")
                .Replace("%%MaterialColor", materialBlock.MaterialColor ?? "")
                .Replace("%%Date", now.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
                .Replace("%%Time", now.ToString("HHmmss", CultureInfo.InvariantCulture))
                .Trim(' ', '_', '-');
        }

        static string ValidFileName(string name)
        {
            if (name == null)
                return null;
            var sb = new StringBuilder(name.Length);
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in name)
                sb.Append(invalid.Contains(c) ? '_' : c);
            while (sb.ToString().Contains("__"))
                sb.Replace("__", "_");
            return sb.ToString().Trim(' ', '_', '.');
        }

        /// <summary>
        /// Raised when a blank file cannot be locked for writing; InnerException tells why (for
        /// example a PathTooLongException).
        /// </summary>
        [Serializable]
        public class FileSystemMaterialBlockWriteLockFailedException : Exception
        {
            public FileSystemMaterialBlockWriteLockFailedException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Keeps other writers (other processes and threads) away from a blank file while it is
        /// written: a lock file "&lt;file&gt;.lock" is created exclusively and removed on
        /// Dispose. It holds who writes and why.
        /// </summary>
        public class FileSystemMaterialBlockWriteLock : IDisposable
        {
            /// <summary>
            /// How long a waiting lock tries before it gives up.
            /// </summary>
            static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

            private FileStream _LockStream;
            private readonly string _LockFileName;

            internal static string LockFileNameFor(string fileName)
            {
                return fileName + ".lock";
            }

            /// <param name="fileName">The blank file that is written.</param>
            /// <param name="reason">Written into the lock file.</param>
            /// <param name="waitUntilAvailable">Waits (up to WaitTimeout) for another writer
            /// instead of failing at once.</param>
            public FileSystemMaterialBlockWriteLock(string fileName, string reason, bool waitUntilAvailable)
            {
                try
                {
                    if (string.IsNullOrEmpty(fileName))
                        throw new ArgumentException("No file name to lock");
                    _LockFileName = LockFileNameFor(Path.GetFullPath(fileName));
                }
                catch (Exception ex)
                {
                    throw new FileSystemMaterialBlockWriteLockFailedException("Cannot lock " + fileName, ex);
                }

                DateTime giveUp = DateTime.UtcNow + WaitTimeout;
                while (true)
                {
                    try
                    {
                        _LockStream = new FileStream(_LockFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose);
                        byte[] text = Encoding.UTF8.GetBytes(reason + " " + Environment.MachineName + " " + Environment.UserName + " pid " + System.Diagnostics.Process.GetCurrentProcess().Id + " " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                        _LockStream.Write(text, 0, text.Length);
                        _LockStream.Flush();
                        return;
                    }
                    catch (IOException ex) when (!(ex is PathTooLongException) && !(ex is DirectoryNotFoundException))
                    {
                        if (!waitUntilAvailable || DateTime.UtcNow > giveUp)
                            throw new FileSystemMaterialBlockWriteLockFailedException("Blank file is locked: " + fileName, ex);
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        throw new FileSystemMaterialBlockWriteLockFailedException("Cannot lock " + fileName, ex);
                    }
                }
            }

            public void Dispose()
            {
                if (_LockStream != null)
                {
                    _LockStream.Dispose();
                    _LockStream = null;
                }
            }
        }
    }
}
