using System.Diagnostics.CodeAnalysis;

namespace Sydavan.Client
{
  /// <summary>
  /// Represents the options for the Retrieve method.
  /// </summary>
  public struct RetrieveOptions
  {
    /// <summary>
    /// Being a struct, default(RetrieveOptions) leaves every field at its default value, including
    /// a null create handler, argument and policy.
    /// </summary>
    private ReadLockingMode _lockingMode;
    private GeoServerReadMode _geosReadMode;
    private CreateHandler _createHandler;
    private object _createArgument;
    private CreatePolicy _createPolicy;

    /// <summary>
    /// Constructs a new RetrieveOptions object.
    /// </summary>
    /// <param name="lockingMode"><see cref="ReadLockingMode"/></param>
    /// <param name="geoServerReadMode"><see cref="GeoServerReadMode"/></param>
    public RetrieveOptions( ReadLockingMode lockingMode, GeoServerReadMode geoServerReadMode )
    {
      _lockingMode = lockingMode;
      _geosReadMode = geoServerReadMode;
      // Every field of a struct must be assigned in its constructor, so the create-related fields
      // are set to null explicitly.
      _createHandler = null;
      _createArgument = null;
      // The create policy is left null here, not set to any specific value.
      _createPolicy = null;
    }

    /// <summary>
    /// Constructs a new RetrieveOptions object.
    /// </summary>
    /// <param name="lockingMode"><see cref="ReadLockingMode"/></param>
    /// <param name="geoServerReadMode"><see cref="GeoServerReadMode"/></param>
    /// <param name="createHandler"><see cref="CreateHandler"/></param>
    /// <param name="createArgument"><see cref="CreateArgument"/></param>
    /// <param name="createPolicy"><see cref="CreatePolicy"/></param>
    [ SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "4#", Justification="CreatePolicy is supposed to be nullable" ) ]
    public RetrieveOptions( ReadLockingMode lockingMode, GeoServerReadMode geoServerReadMode,
      CreateHandler createHandler, object createArgument, CreatePolicy createPolicy )
    {
      _lockingMode = lockingMode;
      _geosReadMode = geoServerReadMode;
      _createHandler = createHandler;
      _createArgument = createArgument;
      // The values are stored as given; handler, argument and policy may each be null.
      _createPolicy = createPolicy;
    }

    /// <summary>
    /// Gets or sets the <see cref="ReadLockingMode"/> for the cached object
    /// </summary>
    public ReadLockingMode LockingMode { get { return _lockingMode; } set { _lockingMode = value; } }

    /// <summary>
    /// Gets or sets the GeoS object's <see cref="GeoServerReadMode"/>.
    /// </summary>
    /// <value>The <see cref="GeoServerReadMode"/> that describes the
    /// manner in which to read a GeoS object.</value>
    public GeoServerReadMode GeoServerReadMode { get { return _geosReadMode; } set { _geosReadMode = value; } }

    /// <summary>
    /// Gets or sets the <see cref="CreateHandler"/>.
    /// </summary>
    /// <value>Set to <c>null</c> (default) to disable the object
    /// redirect feature.</value>
    public CreateHandler CreateHandler { get { return _createHandler; } set { _createHandler = value; } }

    /// <summary>
    /// Gets or sets an object that is to be passed to the create
    /// handler.
    /// </summary>
    /// <value>The value to pass during <see cref="CreateHandler"/>
    /// processing. This value can be <c>null</c> or can be an
    /// <em>Argument Object</em> which passes additional information
    /// to the create handler. You <em>must</em> ensure that your
    /// argument object is serializable.</value>
    public object CreateArgument { get { return _createArgument; } set { _createArgument = value; } }

    /// <summary>
    /// Specifies whether the BackingStoreReadHandler is required to be
    /// called.
    /// </summary>
    /// <value> The default value is <c>CreatePolicy.Automatic</c>.
    /// The semantics of this attribute are as described in the
    /// <see cref="CreatePolicy"/> enumeration.</value>
    public CreatePolicy CreatePolicy { get { return _createPolicy; } set { _createPolicy = value; } }
  }
}
