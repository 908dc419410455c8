/*
 * Appends timestamped debug messages and exception chains to Exception.log in the program data
 * folder, keeping one writer open for the object's lifetime. The constructor swallows any failure
 * to open the file, leaving the writer null so both log methods then do nothing. Each write holds
 * a lock on the instance and flushes immediately.
 */
using System;
using System.IO;

namespace FaceRecognitionService
{
	internal class ExceptionLog : IExceptionLog
	{
		public ExceptionLog(bool logDebugMessages = false)
		{
			try
			{
				_logDebugMessages = logDebugMessages;
				_exceptionLogFilePath = Path.Combine(Common.GetProgramDataPath(), "Exception.log");
				_writer = File.AppendText(_exceptionLogFilePath);
			}
			catch (Exception)
			{
			}
		}

		public void LogDebugMessage(string message)
		{
			if (!_logDebugMessages)
				return;

			lock (this)
			{
				if (_writer == null)
					return;
				var now = DateTime.Now;
				_writer.WriteLine("[" + now + "]: debug - " + message);
				_writer.Flush();
			}
		}

		public void LogException(Exception exception)
		{
			lock (this)
			{
				// Without an open file (the constructor could not open it) nothing is logged.
				if (_writer == null)
					return;
				FileInfo fileInfo = new FileInfo(_exceptionLogFilePath);
				// Once the file exceeds 10 MiB (10,485,760 bytes), it is closed, deleted and
				// restarted empty before this entry is written.
				if (fileInfo.Length > 1024 * 1024 * 10)//10 mb
				{
					_writer.Close();
					// A failed delete or reopen leaves no closed writer behind for later calls.
					_writer = null;
					File.Delete(_exceptionLogFilePath);
					_writer = File.AppendText(_exceptionLogFilePath);
				}

				if (_writer != null)
				{
					var now = DateTime.Now;
					_writer.WriteLine("[" + now + "]: exception " + exception.GetType() + " - " + exception.Message);
					_writer.WriteLine(exception.StackTrace);

					// Walks the inner-exception chain, writing one "caused by" block per nested
					// exception.
					while ((exception = exception.InnerException) != null)
					{
						_writer.WriteLine("caused by " + exception.GetType() + " - " + exception.Message);
						_writer.WriteLine(exception.StackTrace);
					}

					_writer.WriteLine();
					_writer.Flush();
				}
			}
		}

		private StreamWriter _writer;
		private bool _logDebugMessages;
		private string _exceptionLogFilePath;
	}
}
