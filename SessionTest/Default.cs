/*
 * Exercises session state through a create, validate and terminate sequence. Create stores a
 * random number in both view state and session, plus the session ID and an optional padding byte
 * array. Validate and terminate compare the session values against view state and the current
 * session ID, reporting the first mismatch. Terminate then abandons the session and clears the
 * view state value.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;


namespace SessionTest
{
	public class Default : System.Web.UI.Page
	{
		private Random rand = new Random();
		protected System.Web.UI.WebControls.Button btnTerminate;
		protected System.Web.UI.WebControls.Button btnValidate;
		protected System.Web.UI.WebControls.Button btnCreate;
		protected System.Web.UI.WebControls.Label SessionID;
		protected System.Web.UI.WebControls.Label Status;
		protected System.Web.UI.WebControls.Label AppDomain;
		protected System.Web.UI.WebControls.Label ServerName;
		protected System.Web.UI.HtmlControls.HtmlInputHidden SessionSize;
		protected System.Web.UI.WebControls.Label Expirations;
		private System.Guid _wellKnownGuid 
			= new System.Guid("{3303ae2f-c022-4186-890c-d87abfd8d368}");

		private void Page_Load(object sender, System.EventArgs e)
		{
			this.SessionID.Text = "Session ID: " + this.Session.SessionID;
			this.ServerName.Text = "Server Name: " + this.Server.MachineName;
			this.Status.Text = "OK - Please create a session.";
			// If application state has no counter entry, the null argument formats as empty text.
			this.Expirations.Text = 
				String.Format("{0} session timeout events have been fired on this server.", 
				Application["SessionTimeoutCounter"]);
			this.AppDomain.Text = "Application ID: " + 
				System.AppDomain.CurrentDomain.FriendlyName;

			// Seeding a non-null value means validating before any create reports a random
			// mismatch, because the session entry is still null.
			if (!this.IsPostBack)
				this.ViewState["Magic"] = "Uninitialized";
		
		}

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// Handlers, including the Load wiring, are attached before the base class raises its
			// init and later events.
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.btnCreate.Click += new System.EventHandler(this.btnCreate_Click);
			this.btnValidate.Click += new System.EventHandler(this.btnValidate_Click);
			this.btnTerminate.Click += new System.EventHandler(this.btnTerminate_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#region Event Handlers
		private void btnCreate_Click(object sender, System.EventArgs e)
		{
			this.ViewState["Magic"] = this.rand.Next().ToString();
			Session["Magic"] = this.ViewState["Magic"];
			Session["Session"] = Session.SessionID;
			try
			{
				// The hidden field holds kilobytes, so "4" yields 4096 bytes. Empty or non-numeric
				// input throws, and the catch leaves no padding object in session.
				int objSize = 1024 * Int32.Parse(this.SessionSize.Value);
				Session["Object"] = new byte[objSize];
			}
			catch
			{
			}


			this.SessionID.Text = "Session ID: " + this.Session.SessionID;
			this.Status.Text = "OK - Session created.  Please validate the session.";
		}

		private void btnValidate_Click(object sender, System.EventArgs e)
		{
			SessionID.Text = "Session ID: " + this.Session.SessionID;
			// Casts to string make these value comparisons, and a null entry never equals a
			// non-null one.
			if ((string)Session["Magic"] != (string)this.ViewState["Magic"])
				Status.Text = "Error - Random did not match";
			else if ((string)Session["Session"] != Session.SessionID)
				Status.Text = "Error - Session ID did not match";
			else
				Status.Text = "OK - Session validated.  Please terminate the session.";
		}

		private void btnTerminate_Click(object sender, System.EventArgs e)
		{
			SessionID.Text = "Session ID: " + this.Session.SessionID;
			if ((string)Session["Magic"] != (string)this.ViewState["Magic"])
				Status.Text = "Error - Random did not match";
			else if ((string)Session["Session"] != Session.SessionID)
				Status.Text = "Error - Session ID did not match";
			else
				Status.Text = "OK - Session abandoned.";
			// The session is abandoned whatever the checks above reported.
			Session.Abandon();
			this.ViewState.Remove("Magic");
		}
		#endregion
	}
}
