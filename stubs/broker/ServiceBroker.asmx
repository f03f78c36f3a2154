<%@ WebService Language="C#" Class="ServiceBrokerStandIn" %>
// Stand-in for the service broker, an outside server that can't be had here:
// Notify records each experiment ID that the lab server reports as finished, one a line, in notifications.log beside this file.
using System;
using System.IO;
using System.Web.Services;

[WebService(Namespace = "http://servicebroker.example")]
public class ServiceBrokerStandIn : WebService
{
	[WebMethod]
	public void Notify(int experimentID)
	{
		lock (typeof(ServiceBrokerStandIn))
			File.AppendAllText(Server.MapPath("notifications.log"), experimentID + Environment.NewLine);
	}
}
