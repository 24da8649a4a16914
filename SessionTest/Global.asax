<%@ Application Language="C#" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		Application["SessionTimeoutCounter"] = 0;
	}

	void Session_End(object sender, EventArgs e)
	{
		Application.Lock();
		Application["SessionTimeoutCounter"] = (int)Application["SessionTimeoutCounter"] + 1;
		Application.UnLock();
	}
</script>
