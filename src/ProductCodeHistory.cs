/*
 * Keeps a text history file of product codes, with one line per use in the form
 * code@@UTC-timestamp, and counts or rewrites those entries. The singleton ProductCodeHistory
 * reads its file name from application settings once. Every public operation first runs Init to
 * check the name and create the directory, and opens the file through Execute, which retries on
 * exceptions. Writing goes through ProductCodeTransaction: BeginAddProductCode or
 * BeginReplaceProductCode opens and locks the file, the returned transaction can count codes
 * through its own stream, and Commit, Rollback or Dispose ends it. A separate method reads a
 * registry flag that decides whether a product code check before production is required.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using DentalBaseDotNet;
using DentalConfig;
using static DentalData.Config;

using Microsoft.Win32;

namespace DentalNesting
{
	public class ProductCodeHistory
	{ 
        /// <summary>
        /// Separates the product code from its timestamp on each history line; FieldSeparators
        /// holds the same token in the array form that string.Split needs.
        /// </summary>
        internal const string FieldSeparator = "@@";
        internal static readonly string[] FieldSeparators = new string[] { "@@" };

        /// <summary>
        /// Reads an integer registry value named by the configured path and returns true only if
        /// the value exists and is non-zero. A blank setting, a path with fewer than two segments
        /// or an unknown hive prefix yields false without touching the registry.
        /// </summary>
        public bool IsProductCodeCheckBeforeProductionRequired()
        {
            string registerLocation = ApplicationSettings.NestingProductCodeCheckBeforeProductionRegistryFlag;

            if (string.IsNullOrWhiteSpace(registerLocation))
            {
                return false;
            }

            // Empty entries are dropped, so doubled or trailing backslashes do not create empty
            // segments. Example: "HKLM\Software\Dental\CheckFlag" gives four segments.
            string[] segments = registerLocation.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length < 2)
            {
                return false;
            }

            bool localMachine = false;

            // The hive prefix is compared case-insensitively; hkcr is grouped with current user,
            // so it is also read with localMachine false.
            switch (segments[0].ToLowerInvariant())
            {
                case "hkcu":
                case "hkcr":
                case "hkey_current_user":
                    break;  // already false

                case "hklm":
                case "hkey_local_machine":
                    localMachine = true;
                    break;

                default:
                    return false;
            }

            // Key und Path
            string key = string.Join("\\", segments.Skip(1).Take(segments.Length - 2));
            // The middle segments form the key and the last one is the value name. For the example
            // above, key is "Software\Dental" and the value name is "CheckFlag"; with exactly two
            // segments the key is an empty string.
            string path = segments.Last();

            // Call Base Implementation.
            var requireCheckBeforeProductionInt32 = new RegistryEditorBase(key, localMachine).GetInt32(path);

            // A missing value gives null, which is treated as 0, meaning no check is required.
            return (requireCheckBeforeProductionInt32.GetValueOrDefault(0) != 0);
        }

        #region private fields

        /// <summary>
        /// Guards only the lazy creation of the singleton; file access between users is controlled
        /// by file share modes, not by this lock.
        /// </summary>
        private static object _lock = new object();
        private string _historyFileName;

        #endregion

        #region singleton

        private static ProductCodeHistory _instance;

        public static ProductCodeHistory Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking the lock once the instance
                // exists, and the inner test stops two threads that both saw null from creating
                // two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ProductCodeHistory(
                                ApplicationSettings.NestingMaterialBlockProductCodeHistoryFileName
                                );
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region internal stuff

        private ProductCodeHistory(string fileName)
        {
            _historyFileName = fileName;
        }

        /// <summary>
        /// Runs at the start of each public operation, so a configuration problem comes back as an
        /// error result rather than an exception. It fails when the file name is blank, when
        /// GetDirectoryName throws, or when creating a missing directory still throws after all
        /// retries.
        /// </summary>
        private OpResult Init()
        {
            if (String.IsNullOrWhiteSpace(_historyFileName))
            {
                return OpResult.FromError(
                        ConfigBase.Translation["Nesting.NestingMaterialBlockProductCodeHistoryFileNameMisconfigured"]);
            }

            string dir = null;
            try
            {
                dir = Path.GetDirectoryName(_historyFileName);
            }
            catch (Exception)
            {
                return OpResult.FromError(
                    ConfigBase.Translation["Nesting.NestingMaterialBlockProductCodeHistoryFileNameMisconfigured"]
                    + " "
                    + _historyFileName);
            }

            // When the name has no directory part, dir is empty and no creation is attempted;
            // otherwise a missing directory is created and retried by Execute.
            if (!String.IsNullOrEmpty(dir)
                && !Directory.Exists(dir)
                && !Execute(() => Directory.CreateDirectory(dir),
                                "ProductCodeHistory.InitHistoryFileDir"))
            {
                return OpResult.FromError(ConfigBase.Translation["Nesting.NestingMaterialBlockProductCodeHistoryFileNameDirCreationFailed"]);
            }
            return OpResult.FromSuccess();
        }

        /// <summary>
        /// Runs action up to repititions times and returns true on the first attempt that does not
        /// throw. Each failure is traced with tag and followed by a pause of pause milliseconds,
        /// including after the last attempt. With the defaults that is up to 10 tries and about 5
        /// seconds of sleeping before returning false.
        /// </summary>
        private static bool Execute(Action action,
            string tag,
            uint repititions = 10,
            int pause = 500)
        {
            for (var i = 0; i < repititions; i++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(tag + ":" + ex.Message);
                    Thread.Sleep(pause);
                }
            }
            return false;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Counts how many history lines begin with exactly this code, using an ordinal,
        /// case-sensitive comparison, and creates an empty file if none exists. The read handle
        /// lets others read and write, but opening fails while a replace transaction holds the file
        /// with FileShare.None; Execute then retries.
        /// </summary>
        public OpResult<uint> GetProductCodeCount(string productCode)
        {
            var res = Init();
            if (!res.Success)
            {
                return OpResult.FromError<uint>(res.GetErrorMessage());
            }
            uint productCodeAlreadyUsed = 0;
            if (Execute(() =>
            {
                using (var fs = new FileStream(_historyFileName,
                                              FileMode.OpenOrCreate,
                                              FileAccess.Read,
                                              FileShare.ReadWrite))
                {
                    string line;
                    // The counter is local to the lambda, so a retried attempt starts again from
                    // zero instead of adding to a partial count.
                    uint nReps = 0;
                    var sr = new StreamReader(fs);
                    while ((line = sr.ReadLine()) != null)
                    {
                        // With empty entries removed, "A123@@<timestamp>" yields "A123" as the
                        // first field, and a blank line yields no fields and is skipped.
                        var splitted = line.Split(FieldSeparators, StringSplitOptions.RemoveEmptyEntries);
                        if (splitted.Length != 0
                            && splitted[0] == productCode)
                        {
                            nReps++;
                        }
                    }
                    productCodeAlreadyUsed = nReps;
                }
            }, "ProductCodeHistory.ContainsProductCode"))
            {
                return OpResult.FromSuccess<uint>(productCodeAlreadyUsed);
            }
            else
            {
                return OpResult.FromError<uint>(
                    ConfigBase.Translation["Nesting.NestingMaterialBlockProductCodeHistoryCheckFailed"]);
            }
        }

        /// <summary>
        /// For a replace transaction the count must be read through the transaction's own stream,
        /// because that stream holds the file exclusively and a second handle could not be opened.
        /// Append transactions allow other readers, so the normal path works for them.
        /// </summary>
        public OpResult<uint> GetProductCodeCount(string productCode,
            ProductCodeTransaction transaction)
        {
            if (transaction == null || !transaction.IsReplacement)
            { return GetProductCodeCount(productCode); }
            return transaction.GetProductCodeCount(productCode);
        }

        #region transacted

        public OpResult<ProductCodeTransaction> BeginAddProductCode(string productCode)
        {
            return BeginReplaceProductCode(productCode, null);
        }

        /// <summary>
        /// Opens the history file for reading and writing and hands the open stream to a new
        /// transaction, which then owns it; the caller must call Commit, Rollback or Dispose to
        /// release the file. A null or empty oldProductCode means append, which still lets others
        /// read but not write. Otherwise the file is locked against all other access, because
        /// Commit will rewrite it.
        /// </summary>
        public OpResult<ProductCodeTransaction> BeginReplaceProductCode(
            string newProductCode,
            string oldProductCode)
        {
            if (newProductCode == null)
            {
                throw new ArgumentNullException("productCode");
            }
            var res = Init();
            if (!res.Success)
            {
                return OpResult.FromError<ProductCodeTransaction>(res.GetErrorMessage());
            }

            FileStream fs = null;
            var trueIfAppendFalseIfReplace = String.IsNullOrEmpty(oldProductCode);
            if (Execute(() =>
            {
                fs = new FileStream(_historyFileName,
                                    FileMode.OpenOrCreate,
                                    FileAccess.ReadWrite,
                                    trueIfAppendFalseIfReplace
                                        ? FileShare.Read
                                        : FileShare.None);
            }, "ProductCodeHelper.WriteLock"))
            {
                return OpResult.FromSuccess<ProductCodeTransaction>(
                    new ProductCodeTransaction(fs, newProductCode, oldProductCode));
            }

            return OpResult.FromError<ProductCodeTransaction>(
                ConfigBase.Translation["Nesting.NestingMaterialBlockProductCodeHistoryLockFailed"]);
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Holds the locked history stream between Begin and Commit or Rollback; whether it is a
    /// replacement is fixed by whether an old code was given.
    /// </summary>
    public class ProductCodeTransaction : IDisposable
    {
        private static UTF8Encoding utf8NoBOM = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Timestamp format written after each code. Values come from UtcNow and are formatted with
        /// the invariant culture, so the text does not depend on the machine's locale.
        /// </summary>
        public const string DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";

        private FileStream _stream;
        private string _newProductCode;
        private string _oldProductCode;

        private const int defaultBufferSize = 1024;
        private bool disposed;

        internal bool IsReplacement
        {
            get { return !String.IsNullOrEmpty(_oldProductCode); }
        }

        internal ProductCodeTransaction(FileStream fs,
            string newProductCode,
            string oldProductCode)
        {
            _stream = fs;
            _newProductCode = newProductCode;
            _oldProductCode = oldProductCode;
        }

        /// <summary>
        /// Valid only for replace transactions, where the file cannot be read through another
        /// handle. Each call rewinds to the start and reads with leaveOpen true, so the shared
        /// stream survives the reader; errors come back as a failed result instead of an exception.
        /// </summary>
        internal OpResult<uint> GetProductCodeCount(string productCode)
        {
            if (!IsReplacement)
            {
                throw new InvalidOperationException();
            }
            string line;
            uint nProductCodeAlreadyUsed = 0;
            try
            {
                _stream.Seek(0, SeekOrigin.Begin);
                var sr = new StreamReader(_stream, Encoding.UTF8, true, defaultBufferSize, true);

                while ((line = sr.ReadLine()) != null)
                {
                    var splitted = line.Split(ProductCodeHistory.FieldSeparators, StringSplitOptions.RemoveEmptyEntries);
                    if (splitted.Length != 0
                        && splitted[0] == productCode)
                    {
                        nProductCodeAlreadyUsed++;
                    }
                }
            }
            catch (Exception ex)
            {
                return OpResult.FromError<uint>(ex);
            }
            return OpResult.FromSuccess<uint>(nProductCodeAlreadyUsed);
        }

        public OpResult Commit()
        {
            try
            {
                var isReplace = !String.IsNullOrEmpty(_oldProductCode);
                var list = new List<string>();
                if (isReplace)
                {
                    _stream.Seek(0, SeekOrigin.Begin);
                    string line;
                    var sr = new StreamReader(_stream, Encoding.UTF8, true, defaultBufferSize, true);
                    while ((line = sr.ReadLine()) != null)
                    {
                        var splitted = line.Split(
                            ProductCodeHistory.FieldSeparators,
                            StringSplitOptions.RemoveEmptyEntries);
                        // Blank lines have no fields and are left out of the rewritten file.
                        if (splitted.Length == 0)
                        {
                            continue;
                        }
                        if (!String.Equals(_oldProductCode, splitted[0]))
                        {
                            list.Add(line);
                        }
                    }
                }
                // Disposing this writer also closes the underlying stream, so after Commit the
                // file lock is released and the transaction's stream is closed.
                using (var sw = new StreamWriter(_stream))
                {
                    if (isReplace)
                    {
                        // Truncating after the read also moves the position back to the start, so
                        // the rewritten content begins at offset zero.
                        _stream.SetLength(0);
                        sw.WriteLine(String.Join(Environment.NewLine, list));
                    }
                    else
                    {
                        _stream.Seek(0L, SeekOrigin.End);
                    }

                    sw.WriteLine(AppendTimestamp(_newProductCode));
                }

                return OpResult.FromSuccess();
            }
            catch (Exception ex)
            {
                return OpResult.FromError(ex);
            }
        }

        private static string AppendTimestamp(string s)
        {
            return String.Format("{0}{1}{2}",
                s,
                ProductCodeHistory.FieldSeparator,
                DateTime.UtcNow.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Nothing is written before Commit, so closing the stream here leaves the file as it was.
        /// </summary>
        public void Rollback()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // Protected implementation of Dispose pattern.
        protected void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls harmless. A failure while closing is only
            // traced, and the stream reference is cleared either way.
            if (!disposed)
            {
                if (disposing && _stream != null)
                {
                    try
                    {
                        _stream.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("ProductCodeTransaction:" + ex.Message);
                    }
                    _stream = null;
                }
                disposed = true;
            }
        }
    }
}
