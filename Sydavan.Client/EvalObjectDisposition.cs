namespace Sydavan.Client
{
    /// <summary>
    /// Defines what happens to an object after it has been evaluated.
    /// </summary>
    public enum EvalObjectDisposition
    {
        /// <summary>Leave the object unchanged.</summary>
        NoAction = 0,

        /// <summary>Update the object.</summary>
        Update = 1,

        /// <summary>Delete the object.</summary>
        Delete = 2
    }
}
