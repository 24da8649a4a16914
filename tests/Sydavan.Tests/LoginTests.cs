/*
 * Checks LoginManager's login and logout. FixedLogin plays the ILoginModule: it records the cache
 * name it is asked about and returns UTF-8 bytes built from it. The test logs in with the module,
 * logs out twice to show that a repeated logout is accepted, and logs in without a module. Null
 * names or modules must throw ArgumentNullException.
 */
using System;
using System.Text;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// LoginManager against the grid stand-in, which accepts any credentials and keeps them
    /// until the matching logout.
    /// </summary>
    public class LoginTests
    {
        private class FixedLogin : ILoginModule
        {
            public string AskedFor;

            public byte[] GetEncodedCredentials(string cacheName)
            {
                // Recorded so that the test can check that Login passes the cache name to the
                // module.
                AskedFor = cacheName;
                return Encoding.UTF8.GetBytes("user:" + cacheName);
            }
        }

        [Fact]
        public void LoginSendsTheModulesCredentialsAndLogoutEndsIt()
        {
            var module = new FixedLogin();
            LoginManager.getInstance().Login("LoginTests-a", module);
            Assert.Equal("LoginTests-a", module.AskedFor);
            LoginManager.getInstance().Logout("LoginTests-a", LogoutScope.Process);
            LoginManager.getInstance().Logout("LoginTests-a", LogoutScope.Process);
            LoginManager.getInstance().Login("LoginTests-b");
            LoginManager.getInstance().Logout("LoginTests-b", LogoutScope.Process);
            Assert.Throws<ArgumentNullException>(() => LoginManager.getInstance().Login(null));
            Assert.Throws<ArgumentNullException>(() => LoginManager.getInstance().Login("x", null));
            Assert.Throws<ArgumentNullException>(() => LoginManager.getInstance().Logout(null, LogoutScope.Process));
        }
    }
}
