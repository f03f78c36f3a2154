<%@ WebService Language="c#" Codebehind="LabServerWebService.asmx.cs" Class="LabServer.LabServerWebService" %>
