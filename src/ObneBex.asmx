<%@ WebService Language="C#" Class="SydeBex.ObneBex" %>
