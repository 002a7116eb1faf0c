using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace ViscosityTokenHelper.Tests
{
    /// <summary>
    /// Makes the SoftHSM tokens once with tests/make-token.sh; every helper of the token tests
    /// shares their files, so those tests run one at a time.
    /// </summary>
    public sealed class TokenFixture
    {
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "token-helper-tests-" + Guid.NewGuid().ToString("N"));

        public TokenFixture()
        {
            string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../make-token.sh"));
            using (Process make = Process.Start("bash", new[] { script, Dir }))
            {
                make.WaitForExit();
                Assert.Equal(0, make.ExitCode);
            }
        }

        internal byte[] Der(string name)
        {
            return File.ReadAllBytes(Path.Combine(Dir, name + ".der"));
        }

        /// <summary>
        /// The id that a list-certificates reply gives the certificate written from name.der.
        /// </summary>
        internal string IdOf(JsonElement listReply, string name)
        {
            string certificate = Convert.ToBase64String(Der(name));
            foreach (JsonElement entry in listReply.GetProperty("certificates").EnumerateArray())
            {
                if (entry.GetProperty("certificate").GetString() == certificate)
                    return entry.GetProperty("id").GetString();
            }
            return null;
        }
    }
}
