/*
 * Checks the authentication module's account files and ids, and that Json.Unmake reports failure
 * for missing, null or unconvertible values.
 */
using System.IO;
using System.Linq;
using Server.Modules;
using VikingEngine;
using Xunit;
using static JsonHelper.Json;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void AuthenticationRegistersAndChecksSecrets()
        {
            // Accounts become files under authentication named by username; two new users get
            // consecutive ids and different first lines for the same secret.
            var ann = AuthenticationModule.Authenticate(Make("username", "Ann", "secret", "s"));
            var bo = AuthenticationModule.Authenticate(Make("username", "Bo", "secret", "s"));
            Assert.Equal((int)ann["id"] + 1, (int)bo["id"]);
            Assert.True(File.Exists("authentication/Ann"));
            Assert.NotEqual(File.ReadAllLines("authentication/Ann")[0], File.ReadAllLines("authentication/Bo")[0]);

            // A differently cased name logs into the existing account and returns its stored
            // spelling, and a path-like name is refused without writing a file.
            var again = AuthenticationModule.Authenticate(Make("username", "ANN", "secret", "s"));
            Assert.Equal((true, (int)ann["id"], "Ann"), ((bool)again["success"], (int)again["id"], (string)again["username"]));
            Assert.False((bool)AuthenticationModule.Authenticate(Make("username", "Ann", "secret", "x"))["success"]);
            Assert.False((bool)AuthenticationModule.Authenticate(Make("username", "../Cy", "secret", "s"))["success"]);
            Assert.False(File.Exists("Cy"));

            // An account stored as the bare SHA-512 hex of the secret still logs in with its id,
            // has that line rewritten, and keeps working.
            File.WriteAllText("authentication/Old", "s".CalculateSHA512() + "\n999");
            Assert.Equal(999, (int)AuthenticationModule.Authenticate(Make("username", "Old", "secret", "s"))["id"]);
            Assert.NotEqual("s".CalculateSHA512(), File.ReadAllLines("authentication/Old")[0]);
            Assert.Equal(999, (int)AuthenticationModule.Authenticate(Make("username", "Old", "secret", "s"))["id"]);

            // Four parallel registrations must receive four distinct ids.
            var ids = Enumerable.Range(0, 4).AsParallel().Select(i => (int)AuthenticationModule.Authenticate(Make("username", "Dee" + i, "secret", "s"))["id"]);
            Assert.Equal(4, ids.Distinct().Count());
        }

        [Fact]
        public void UnmakeFailsOnMissingNullOrWrongValues()
        {
            Assert.False(Unmake<int>(Make("a", 1), "b").Item1);
            Assert.False(Unmake<string>(Make("a", null), "a").Item1);
            // "x" cannot become an int, so the whole result is default even though "y" is a valid
            // string.
            Assert.Equal((false, 0, null), Unmake<int, string>(Make("a", "x", "b", "y"), "a", "b"));
        }
    }
}
