using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quanotra.Logging
{
	public class FileLogTraceListener : TraceListener
	{
		public FileLogTraceListener(string baseFileName)
		{
			this.baseFileName = Path.Combine(Directory.GetCurrentDirectory(), baseFileName);
		}

		public bool AutoFlush { get; set; }

		public LogFileCreationScheduleOption LogFileCreationSchedule { get; set; }

		public override void Write(string message)
		{
			lock (this.gate)
			{
				if (this.NeedIndent)
				{
					this.WriteIndent();
				}
				this.GetWriter().Write(message);
				this.FlushIfAutoFlush();
			}
		}

		public override void WriteLine(string message)
		{
			lock (this.gate)
			{
				if (this.NeedIndent)
				{
					this.WriteIndent();
				}
				this.GetWriter().WriteLine(message);
				this.NeedIndent = true;
				this.FlushIfAutoFlush();
			}
		}

		public override void Flush()
		{
			lock (this.gate)
			{
				this.writer?.Flush();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (this.gate)
				{
					this.writer?.Dispose();
					this.writer = null;
				}
			}
			base.Dispose(disposing);
		}

		private TextWriter GetWriter()
		{
			var fileName = this.GetFileName();

			if (this.writer == null || fileName != this.writerFileName)
			{
				this.writer?.Dispose();
				this.writer = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
				this.writerFileName = fileName;
			}

			return this.writer;
		}

		private string GetFileName()
		{
			var today = DateTime.Today;

			switch (this.LogFileCreationSchedule)
			{
				case LogFileCreationScheduleOption.Daily:
					return this.baseFileName + today.ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
				case LogFileCreationScheduleOption.Weekly:
					return this.baseFileName + today.AddDays(-(int) today.DayOfWeek).ToString("-yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
				default:
					return this.baseFileName + ".log";
			}
		}

		private void FlushIfAutoFlush()
		{
			if (this.AutoFlush)
			{
				this.writer.Flush();
			}
		}

		private readonly string baseFileName;
		private readonly object gate = new object();
		private TextWriter writer;
		private string writerFileName;
	}
}
