<%@ Page Language="C#" %>
<%@ Import Namespace="AWebProcedureFramework" %>
<%@ Import Namespace="MagSiteLib" %>
<script runat="server">
  void Page_Load(object sender, EventArgs e) {
    if (Request["fn"] == "proc") {
      // WebProcedure knows a procedure once its URL is built here (BuildWebProcedureURL).
      WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackProcedure.TrackBackSendWebProcItem, URIQueryParser.ParseID(Request.Params));
      WebProcedure.ProcessProcedurePage(Request, Response.AppendHeader, Response.Output, this);
    }
  }
</script>
