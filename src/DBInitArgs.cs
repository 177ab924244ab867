/*
 * Carries the connection settings (host, port, two instance names, credentials) that InitDBServer
 * formats into a connection string.
 */
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 传递初始化数据库服务的参数对象
    /// </summary>
    public class DBInitArgs
    {
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Instance { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DataBaseInstance { get; set; }
    }
}
