namespace Sydavan.Client
{
    /// <summary>
    /// Login module.
    /// </summary>
    public interface ILoginModule
    {
        /// <summary>Called to determine the credentials required to login to the named cache service.
        /// A null return is acceptable. The caller will convert the logon exception to return code back
        /// to the caller.</summary>
        byte[] GetEncodedCredentials(string cacheName);
    }
}
