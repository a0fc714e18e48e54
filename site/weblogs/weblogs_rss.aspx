<%@ Page Language="C#" AutoEventWireup="false" Inherits="Jalmera.Net.WebLogs.weblogs_rss" %>
