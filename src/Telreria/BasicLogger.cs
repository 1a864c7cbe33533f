/*
 * Appends timestamped lines to one log file per logger name inside a log folder, by default "Logs"
 * beside the running assembly, and can echo each message to the console. The constructor stores
 * the level in a static field and rotates once. After that, Log re-checks rotation on a static
 * counter and renames the file with a date stamp once it passes the size or age limit.
 * CompressOlderLogs gzips renamed files past the uncompressed age, and DeleteOlderLogs removes
 * gzip files past the compressed age; both run only when a caller invokes them. Level, counter and
 * lock are static, so all instances share them.
 */
namespace Telreria
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;

	public class BasicLogger
	{
		public BasicLogger(string logName = "TelreriaApplication", LogLevels logLevel = LogLevels.Info, string logRoot = "", bool logToConsole=true)
		{
			// The level is static, so the most recently constructed logger sets the threshold for
			// every instance.
			BasicLogger.CurrentLogLevel = logLevel;
			this.LogFilePrefix = logName;
			this.LogToConsole = logToConsole;
			this.LogRoot = string.IsNullOrWhiteSpace(logRoot)?BasicLogger.LogRootDefault:logRoot;
			this.LogFilePathPrefix = Path.Combine(this.LogRoot, this.LogFilePrefix);
			this.LogFilePath = this.LogFilePathPrefix + ".log";
			RotateLogs();
		}

		public static LogLevels LogLevelFromString(string value)
		{
			// Matching ignores case. Anything unlisted, including "verbose", yields Unspecified,
			// which Log then treats as Info. A null value throws.
			switch (value.ToLower())
			{
				case "trace": 	return LogLevels.Trace;
				case "debug": 	return LogLevels.Debug;
				case "info": 	return LogLevels.Info;
				case "warning": return LogLevels.Warning;
				case "error": 	return LogLevels.Error;
				case "fatal": 	return LogLevels.Fatal;
				default:		return LogLevels.Unspecified;
			}
		}


		/// <summary>
		/// Declaration order is the severity order: Log drops any message whose level compares
		/// below the current one.
		/// </summary>
		public enum LogLevels
		{
			Unspecified,
			Verbose,
			Trace,
			Debug,
			Info,
			Warning,
			Error,
			Fatal,
		}
		public static LogLevels DefaultLogLevel = LogLevels.Info;
		public static int DaysToKeepLogsCompressed = 180;
		public static int DaysToKeepLogsUncompressed = 7;
		public static int MaxLogFileSize = 100000000;// about 95 MB
		private static int RotationCheckMax = 100;
		/// <summary>
		/// Starting at the maximum makes the first Log call run a rotation check; after that a
		/// check happens on every 101st call.
		/// </summary>
		private static int RotationCheckCount = RotationCheckMax;
		public readonly static string ProgramRoot = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? throw new Exception("Could not find Program Root Folder.");
		public static string LogRootDefault = System.IO.Path.Combine(ProgramRoot, "Logs");
		private string LogRoot;
		private readonly string LogFilePrefix;
		private readonly string LogFilePathPrefix;
		private readonly string LogFilePath;
		public static LogLevels CurrentLogLevel = LogLevels.Info;
		private bool LogToConsole = true;

		public void DeleteLogFile()
		{
			if (System.IO.File.Exists(this.LogFilePath))
				System.IO.File.Delete(this.LogFilePath);
		}

		private void CheckCreateLoggingDirectory()
		{
			if (!System.IO.Directory.Exists(this.LogRoot))
				System.IO.Directory.CreateDirectory(this.LogRoot);
		}
		private void GZipFile(string path, string newPath="", bool deleteOriginal = true)
        {
			if (string.IsNullOrWhiteSpace(newPath))
				newPath = path;
			using FileStream sourceFile = File.OpenRead(path);
			using FileStream destinationFile = File.OpenWrite(newPath + ".gz");
			using GZipStream output = new GZipStream(destinationFile, CompressionMode.Compress);

			// Closing the gzip stream first writes its trailer before the source file is deleted.
			sourceFile.CopyTo(output);
			output.Close();
			destinationFile.Close();
			sourceFile.Close();
			if (deleteOriginal)
				System.IO.File.Delete(path);
		}
		private DateTime GetFileCreation(string path)
        {
			return System.IO.File.GetCreationTime(path);
		}
		private string GetDateMark()
        {
			return string.Format("{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
		}
		private bool IsLogTooBig()
        {
			return new System.IO.FileInfo(this.LogFilePath).Length > MaxLogFileSize;
		}

		private bool IsLogOld()

        {

			// Age counts from the file's creation time, which RotateLogs resets on each new file.
			// With the default of 7, a file created more than seven days ago counts as old.
			return GetFileCreation(this.LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);

        }
		private bool IsLogCheckDue()
        {
			if (++RotationCheckCount > RotationCheckMax)
			{
				RotationCheckCount = 0;
				return true;
			}
			return false;
        }
		private void MarkNewLog()
		{
			File.WriteAllText(this.LogFilePath, "new log file started " + GetDateMark() + Environment.NewLine);
		}
		public void RotateLogs()
        {
			CheckCreateLoggingDirectory(); // at the lower level, because this application design doesn't guarantee who will log, and thus create folder, first.  
			// An empty folder only gets a fresh file with a header line, and the size and age
			// checks are skipped.
			if (Directory.EnumerateFiles(this.LogRoot).Count() == 0)
			{
				MarkNewLog();
				return;
			}
			if (System.IO.File.Exists(this.LogFilePath))
			{
				if (IsLogTooBig() || IsLogOld())
				{
					// The renamed file follows the form prefix.yyyyMMdd-HHmmss.log, which is the
					// pattern CompressOlderLogs later searches for.
					var destination = this.LogFilePathPrefix + "." + GetDateMark() + ".log";
					System.IO.File.Move(this.LogFilePath, destination);
					System.IO.File.Delete(this.LogFilePath);
					MarkNewLog();
					// Setting the creation time explicitly makes IsLogOld measure age from this
					// restart.
					System.IO.File.SetCreationTime(this.LogFilePath, DateTime.Now);
				}
			}
		}

		public void CompressOlderLogs()
        {
			IEnumerable<string> files = Directory.EnumerateFiles(this.LogRoot, System.IO.Path.GetFileName(this.LogFilePathPrefix) + ".*.log");
			DateTime oldest = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
			foreach (string path in files)
				if (System.IO.File.GetLastWriteTime(path) < oldest)
				{
					Log($"Compressing {path}", LogLevels.Info);
					GZipFile(path);
					Log($"Compressed {path}", LogLevels.Info);
				}

		}
		public void DeleteOlderLogs()
        {
			// A .gz file's write time is when it was compressed, so the 180-day default counts
			// from compression rather than from the log's original age.
			IEnumerable<string> files = Directory.EnumerateFiles(this.LogRoot, System.IO.Path.GetFileName(this.LogFilePathPrefix) + ".*.log.gz");
			DateTime oldest = DateTime.Now.AddDays(-DaysToKeepLogsCompressed);
			foreach (string path in files)
				if (System.IO.File.GetLastWriteTime(path) < oldest)
				{
					Log($"Deleting {path}", LogLevels.Info);
					System.IO.File.Delete(path);
					Log($"Deleted {path}", LogLevels.Info);
				}

		}

		static private object log_lock = new object();
		public string GetLogContents()
        {
			lock (log_lock)
			{
				try {
					return File.ReadAllText(LogFilePath);
				}
				catch (FileNotFoundException)
				{
					// A missing file returns placeholder text instead of throwing.
					return "Log file is empty.";
                }
			}
        }

		public void Log(string message, LogLevels logLevel = LogLevels.Unspecified, bool tryRotate = true)
		{
			if (BasicLogger.CurrentLogLevel == LogLevels.Unspecified)  // got reset somehow
				BasicLogger.CurrentLogLevel = LogLevels.Info;
			if (logLevel == LogLevels.Unspecified)
				logLevel = LogLevels.Info;
			if (logLevel < BasicLogger.CurrentLogLevel)
				return;
			try
			{
				lock (log_lock)
				{
					// The counter advances only when tryRotate is set. The existence test comes
					// before IsLogTooBig because reading FileInfo.Length on a missing file throws.
					if (tryRotate && IsLogCheckDue() && System.IO.File.Exists(this.LogFilePath) && (IsLogTooBig() || IsLogOld()))
						this.RotateLogs();
					this.CheckCreateLoggingDirectory();

					if (LogToConsole)
						Console.WriteLine(string.Format("{0} : {1}", logLevel, message));

					// The file line carries the time and message but not the level, while the
					// console line carries the level. Any exception, such as a locked file, is
					// swallowed so that logging never fails the caller.
					System.IO.File.AppendAllText(this.LogFilePath, string.Format("{0} - {1}{2}", DateTime.Now, message, Environment.NewLine));
				}
			}
			catch(Exception)
            {
			}
		}
	}
}
