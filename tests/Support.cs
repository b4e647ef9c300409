using System;
using System.IO;
using System.Text.RegularExpressions;
using OriginsStaffs.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OriginsStaffs.Tests
{
    // Each test gets a new scene from the example's host, with what it logs captured.
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter m_out = Console.Out;
        private readonly StringWriter m_log = new StringWriter();
        protected readonly Host H;

        protected HostTest()
        {
            Console.SetOut(m_log);
            H = new Host();
        }

        protected string Log { get { return m_log.ToString(); } }
        protected int Count(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }

        public void Dispose() { Console.SetOut(m_out); }
    }
}
