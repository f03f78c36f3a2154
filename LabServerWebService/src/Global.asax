<%@ Application Codebehind="Global.asax.cs" Inherits="LabServer.Global" %>
