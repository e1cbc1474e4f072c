/*
 * Measures how long a block of code takes and writes an entry line and an exit line through
 * TraceMT. A `using` block creates the object, which starts a stopwatch and logs `>>>>`. Dispose
 * then logs `<<<<` with the elapsed milliseconds. Unless a label is given, the label is the
 * calling method's name, read from the stack.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Quanotra.Diagnostics
{
    public sealed class TimeIt : IDisposable
    {
        /// <summary>
        /// With skipFrames 0, the label is the method that wrote `new TimeIt()`; each extra frame
        /// moves one caller further up the stack.
        /// </summary>
        public TimeIt(int skipFrames = 0)
            : this(GetCallerMethodNameFromStack(skipFrames + 1))
        {
        }

        public TimeIt(int skipFrames, string suffix)
            : this(string.Join(" ", GetCallerMethodNameFromStack(skipFrames+1), suffix))
        {
        }
        
        public TimeIt(string what)
        {
            // A null label becomes "?" so the log lines always show something between the
            // parentheses.
            this.what = what ?? "?";
            this.stopwatch = Stopwatch.StartNew();
            TraceMT.WriteLine($">>>> TimeIt({this.what})");
        }

        public Stopwatch Stopwatch => this.stopwatch;
        public string What => this.what;

        public void Dispose()
        {
            // Elapsed is read before Stop, so the stop call is not counted. Each Dispose call
            // writes another exit line.
            var elapsed = this.stopwatch.Elapsed;
            this.stopwatch.Stop();
            TraceMT.WriteLine($"<<<< TimeIt({this.what}) => {elapsed.TotalMilliseconds:0,0.00} [ms]");
        }

        private static string GetCallerMethodNameFromStack(int skipFrames)
        {
            // The frame index is one more than the argument so this helper's own frame is skipped.
            // Example: the int constructor passes 1, so frame 2 is read; frame 0 is this method,
            // frame 1 the constructor, and frame 2 its caller.
            var frame = new StackFrame(skipFrames + 1);
            var method = frame.GetMethod();
            return method == null ? "<null>" : method.Name;
        }

        private readonly Stopwatch stopwatch;
        private readonly string what;
    }
}
