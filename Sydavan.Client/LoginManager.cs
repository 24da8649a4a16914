using System;
using System.Collections.Generic;

namespace Sydavan.Client
{
	/// <summary>
	/// LoginManager allows the user to more easily login to the Server and
    /// log out again, keeping the credentials used for each cache's
    /// application namespace until logout.
	/// </summary>
	public class LoginManager
	{
        private static LoginManager _instance;
        public static LoginManager getInstance()
        {
            // Creation happens under a type-wide lock so concurrent first calls share a single
            // instance.
            lock (typeof(LoginManager))
            {
                if (_instance == null)
                {
                    _instance = new LoginManager();
                }
            }

            return _instance;
        }
        /// <summary>
        /// Credentials are keyed by the namespace's application ID, so a second login to the same
        /// namespace replaces the stored key.
        /// </summary>
        Dictionary<uint, byte[]> _credentialCache = new Dictionary<uint, byte[]>();


        private LoginManager() {}

        public void Login(string cacheName, ILoginModule loginModule)
        {
            if (cacheName == null)
                throw new ArgumentNullException("cacheName");

            if (loginModule == null)
                throw new ArgumentNullException("loginModule");

            ApplicationNamespace ns =
                ApplicationNamespace.GetNamespaceFor(cacheName, false);

            // Lock to share the login-logout critical section.
            lock (this)
            {
                // Credentials are fetched and stored inside the same lock that Logout uses, so a
                // login and a logout on one namespace cannot interleave.
                byte[] adminKey = loginModule.GetEncodedCredentials(cacheName);

                ns.Login(adminKey);

                // track the login credentials for each logout.
                _credentialCache[ns.AppId] = adminKey;
            }
        }

        public void Login(string cacheName)
        {
            DefaultLoginModule module = new DefaultLoginModule();
            Login(cacheName, module);
        }

        public void Logout(string cacheName, LogoutScope scope)
        {
            if (cacheName == null)
                throw new ArgumentNullException("cacheName");

            ApplicationNamespace ns =
                ApplicationNamespace.GetNamespaceFor(cacheName, false);

            lock (this) // this lock to attach to parent login-logout critical section
            {
                // yank credentials from the cache, so that login/logout on the same app
                // from the same handle don't get clobbered.
                byte [] adminKey;
                // Without stored credentials for this namespace, logout does nothing.
                if (_credentialCache.TryGetValue(ns.AppId, out adminKey))
                {
                    // The entry is removed before the logout call, so a failed logout still
                    // forgets the credentials.
                    _credentialCache.Remove(ns.AppId);
                    try
                    {
                        ns.Logout(adminKey, scope);
                    }
                    catch (NotAuthorizedException)
                    {
                        // do nothing
                    }
                }
            }
        }

        // supplies no credentials
        private class DefaultLoginModule : ILoginModule
        {
            public byte[] GetEncodedCredentials(string cacheName)
            {
                // A null key is passed on to ApplicationNamespace.Login as the credentials.
                return null;
            }
        }
    } // class LoginManager
} // namespace Sydavan.Client
