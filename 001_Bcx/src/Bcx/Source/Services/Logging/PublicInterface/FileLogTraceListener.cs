/*
 * Buffers trace text in memory and appends it to a log file whose name follows a daily, weekly or
 * fixed schedule. Writes go to the buffer under one lock and reach the file on each append when
 * AutoFlush is set, otherwise on Flush or Dispose. Each write holds a lock on the file's first
 * byte, so processes sharing the file don't interleave their chunks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Quanotra.Logging
{
	public class FileLogTraceListener : TraceListener
	{
		public FileLogTraceListener(string baseFileName)
		{
			// The path is resolved once against the current directory, and a rooted baseFileName
			// is kept as given.
			this.baseFileName = Path.Combine(Directory.GetCurrentDirectory(), baseFileName);
		}

		public bool AutoFlush { get; set; }

		public LogFileCreationScheduleOption LogFileCreationSchedule { get; set; }

		public override void Write(string message)
		{
			lock (this.gate)
			{
				this.Append(message);
			}
		}

		public override void WriteLine(string message)
		{
			lock (this.gate)
			{
				this.Append(message + Environment.NewLine);
				// The next Append starts a new line and indents it.
				this.NeedIndent = true;
			}
		}

		public override void Flush()
		{
			lock (this.gate)
			{
				this.FlushPending();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (this.gate)
				{
					this.FlushPending();
					this.stream?.Dispose();
					this.stream = null;
				}
			}
			base.Dispose(disposing);
		}

		private void Append(string text)
		{
			if (this.NeedIndent)
			{
				// IndentLevel 2 with IndentSize 4 prefixes eight spaces.
				this.pending.Append(' ', this.IndentLevel * this.IndentSize);
				this.NeedIndent = false;
			}
			this.pending.Append(text);

			if (this.AutoFlush)
			{
				this.FlushPending();
			}
		}

		/// <summary>
		/// Appends the pending text at the end of the file while holding the file's first byte locked, as every
		/// process writing to that file does: each one's text lands whole after the others'.
		/// </summary>
		private void FlushPending()
		{
			if (this.pending.Length == 0)
			{
				return;
			}

			var stream = this.GetStream();
			var bytes = Encoding.GetBytes(this.pending.ToString());
			this.pending.Clear();

			while (true)
			{
				try
				{
					// Lock throws IOException while another stream holds the byte, so the loop
					// retries every millisecond with no limit.
					stream.Lock(0, 1);
					break;
				}
				catch (IOException)
				{
					Thread.Sleep(1);
				}
			}

			try
			{
				// Another process may have appended since this stream's last write, so the stream
				// moves to the current end first.
				stream.Seek(0, SeekOrigin.End);
				stream.Write(bytes, 0, bytes.Length);
				stream.Flush();
			}
			finally
			{
				// Unlocking in finally keeps a failed write from leaving other writers spinning.
				stream.Unlock(0, 1);
			}
		}

		private FileStream GetStream()
		{
			var fileName = this.GetFileName();

			// A changed name, for example after midnight under Daily, closes the old file and
			// opens the new one.
			if (this.stream == null || fileName != this.streamFileName)
			{
				this.stream?.Dispose();
				this.stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				this.streamFileName = fileName;
			}

			return this.stream;
		}

		private string GetFileName()
		{
			var today = DateTime.Today;

			switch (this.LogFileCreationSchedule)
			{
				case LogFileCreationScheduleOption.Daily:
					return this.baseFileName + today.ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
				case LogFileCreationScheduleOption.Weekly:
					// DayOfWeek counts Sunday as 0, so a Wednesday steps back three days and the
					// whole week shares Sunday's file.
					return this.baseFileName + today.AddDays(-(int) today.DayOfWeek).ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
				default:
					return this.baseFileName + ".log";
			}
		}

		private static readonly Encoding Encoding = new UTF8Encoding(false);

		private readonly string baseFileName;
		private readonly object gate = new object();
		private readonly StringBuilder pending = new StringBuilder();
		private FileStream stream;
		private string streamFileName;
	}
}
