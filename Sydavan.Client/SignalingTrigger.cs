namespace Sydavan.Client
{ 
    /// <summary>
    /// Reason for sending a message to Aldator StateServer caches about changes to objects in
    /// this client.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum SignalingTrigger
    {
        /// <summary>
        /// These numbers are set explicitly. Since the values identify the reason for a change
        /// message, renumbering them would change what each value means.
        /// </summary>
        UpdateIGObject  = 0,
        UpdateIGObjectMetadata = 1
    }
}
