/*
 * Wraps a log4net logger so that each message carries the calling file name, line number and
 * managed thread id, and packs the log directory's main file plus any files whose path contains
 * today's date into one zip archive. Every public logging method builds its prefix through
 * WriteOutStack before passing the message to log4net.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using log4net.Appender;

namespace ValleTo.helper
{
	public static class Log
	{
		private const string LOG_DATE = "yyyy-MM-dd";
		private const string LOG_FILE = "log-file.txt";
		
		private static ILog _log = LogManager.GetLogger("Log");

		public static void Debug(string message)
		{
			_log.Debug(WriteOutStack(message));
		}

		public static void ExtUI(string message)
		{
		}

		public static void Info(string message)
		{
			_log.Info(WriteOutStack(message));
		}

		public static void Warn(string message)
		{
			_log.Warn(WriteOutStack(message));
		}

		public static void Warn(string message, System.Exception ex)
		{
			_log.Warn(WriteOutStack(message), ex);
		}

		public static void Error(string message)
		{
			_log.Error(WriteOutStack(message));
		}

		public static void Error(string message, System.Exception ex)
		{
			_log.Error(WriteOutStack(message), ex);
		}

		private static string WriteOutStack(string message)
		{
			System.Diagnostics.StackFrame stackFrame;
			try
			{
				stackFrame = new System.Diagnostics.StackTrace(2, true).GetFrame(0);
			}
			catch (System.Exception ex)
			{
				// If the stack cannot be read, the failure is logged and the bare message is
				// returned.
				_log.Error("[FATAL]Log get stackTrace error.", ex);
				return message;
			}

			return $"{Path.GetFileName(stackFrame.GetFileName())}({stackFrame.GetFileLineNumber()}) - {message}, running thread: {Thread.CurrentThread.ManagedThreadId}";
		}

		/// <summary>
		/// ZIP Log
		/// </summary>
		public static void ZipLog(string zipFileName)
		{
			// Any old archive is deleted first, so the zip is rebuilt from scratch.
			if (File.Exists(zipFileName))
			{
				File.Delete(zipFileName);
			}
			var dirLog = Config.LogPath;
			
			using (var zipStream = new ZipOutputStream(File.Create(zipFileName)))
			{
				zipStream.SetLevel(9);
				// The match is on the full path, so a directory holding today's date in yyyy-MM-dd
				// form would match every file in it.
				var foundLogFile = Directory.GetFiles(dirLog).Where(f => Path.GetFileName(f) == LOG_FILE ||
				                                                         f.Contains(DateTime.Now.ToString(LOG_DATE)));
				foreach (var str in foundLogFile)
				{
					var objZipEntry = new ZipEntry(Path.GetFileName(str)) {DateTime = DateTime.Now};
					zipStream.PutNextEntry(objZipEntry);
					try
					{
						// FileShare.ReadWrite lets the copy read a file that log4net still holds
						// open for writing.
						using (var streamReader = new FileStream(str, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							streamReader.CopyTo(zipStream);
						}
					}
					catch (IOException ex)
					{
						//找不到檔案攔截狀況
						Console.WriteLine($"cannot zip file {str}: {ex.Message}");
						// The entry was already added, so a file that fails still appears in the
						// archive with whatever was copied.
						continue;
					}

					zipStream.CloseEntry();
				}

				// Finish writes the zip central directory before the stream is disposed.
				zipStream.Finish();
			}
		}
	}
}
