// Stand-in for the host platform: localised resources and logging.
using System;

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BASE, BOS, IAService, IMP, INTSERVICE, INVENTORY, INVOICE, KDBD, SCM, SL, STX }

    public static class ResManager
    {
        /// <summary>Returns the text it is given: the stand-in carries no translations.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem) { return text; }
        public static string LoadKDString(string text, string id) { return text; }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string category, string message, bool flag = false) { Console.Error.WriteLine("[INFO] " + category + ": " + message); }
        public static void Error(string category, string message, Exception ex) { Console.Error.WriteLine("[ERROR] " + category + ": " + message + " " + ex); }
    }
}
