/*
 * Serves as the base for every test: it sends Console output to a StringWriter so logs can be
 * asserted, builds a fresh Host per test, and restores the console on dispose. It also gives
 * shared script, integrity, death and log-count helpers.
 */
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
            // The redirect comes before the Host is built, so its startup output is captured too.
            Console.SetOut(m_log);
            H = new Host();
        }

        protected string Log { get { return m_log.ToString(); } }

        // Runs a script of the example's actions.
        protected void Play(string script)
        {
            // Each line is one host action; only '\n' splits them.
            foreach (string line in script.Split('\n')) H.Do(line);
        }

        protected static float Integrity(FistVR.Sosig s) { return StaffDamage.Torso(s).GetIntegrityRatio(); }
        protected static bool Dead(FistVR.Sosig s) { return s.BodyState == FistVR.Sosig.SosigBodyState.Dead; }
        /// <summary>
        /// A sosig counts as gibbed when every link has been destroyed and reads as null.
        /// </summary>
        protected static bool Gibbed(FistVR.Sosig s) { return s.Links.TrueForAll(l => l == null); }
        /// <summary>
        /// The text is escaped so it matches literally, and non-overlapping matches are counted.
        /// </summary>
        protected int Count(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }

        public void Dispose() { Console.SetOut(m_out); }
    }
}
