using System;
using System.Collections.Generic;
using System.Text;

namespace ValtaRia
{
    public static class TUtil
    {
        public sealed class TIntLock : TLockKey<int>
        {
            // The payment options are read and rewritten under one key.
            public readonly int ReadPayOpt = (int)TLockInt.DpProc, WritePayOpt = (int)TLockInt.DpProc;
        }

        public static readonly TIntLock LockInt = new TIntLock();
        public static readonly TLockKey<string> LockStr = new TLockKey<string>();

        /// <summary>The message, type and stack of an exception and of each inner one.</summary>
        public static string ExceptionDetails(Exception ex)
        {
            var sb = new StringBuilder();
            for (; ex != null; ex = ex.InnerException)
                sb.AppendLine(ex.GetType().FullName + ": " + ex.Message).AppendLine(ex.StackTrace);
            return sb.ToString();
        }

        /// <summary>Identifies the machine: processor name, processor count and machine name.</summary>
        public static string CPUInfo()
        {
            return (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? Environment.OSVersion.Platform.ToString()) + "|" +
                Environment.ProcessorCount.ToString() + "|" + Environment.MachineName;
        }

        /// <summary>From index found by a binary search, the first index of the run of items that match.</summary>
        public static int BinarySearchStart<T>(IList<T> list, Func<T, bool> match, int index)
        {
            while (index > 0 && match(list[index - 1]))
                index--;
            return index;
        }
    }

    public static class AsyncHelper
    {
        public static void RunSync(Func<System.Threading.Tasks.Task> func)
        {
            System.Threading.Tasks.Task.Run(func).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<System.Threading.Tasks.Task<T>> func)
        {
            return System.Threading.Tasks.Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
