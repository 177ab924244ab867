/*
 * Maps a database type code to an uninitialised integration server; the caller still has to call
 * InitDBServer on the result.
 */
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 数据库服务工厂
    /// <remarks>根据数据库类型返回相应的数据库服务</remarks>
    /// </summary>
    internal static class DBServerFactory
    {
        /// <summary>
        /// 通过数据库类型初始化相应的数据库服务
        /// </summary>
        /// <param name="dbType">数据库类型：0-SQLSERVER 1-ORACLE</param>
        /// <returns>IIntergationDBServer</returns>
        public static IIntergationDBServer GetDBServerInstance(string dbType)
        {
            // "0" gives SQL Server and "1" gives Oracle; any other value, null included, throws
            // KDBusinessException.
            switch (dbType)
            {
                case "0":
                    return new IntergationSSDBServer();
                case "1":
                    return new IntegrationOrlDBServer();
                default: throw new KDBusinessException("####", ResManager.LoadKDString("您所选择的数据库类型不存在；", "0022877030028270", SubSystemType.KDBD));
            }
        }
    }
}
