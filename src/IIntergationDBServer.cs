using System;
using System.Collections.Generic;
using System.Data.Common;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 集成服务数据库服务对象
    /// </summary>
    public interface IIntergationDBServer
    {
        /// <summary>
        /// 初始化数据包
        /// </summary>
        void InitDBServer(DBInitArgs dbInitArgs);

        /// <summary>
        /// 测试连接
        /// </summary>
        /// <returns></returns>
        bool TestConnection();

        /// <summary>
        /// 执行读记录返回dataReader 对象
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        IDataReader ExecuteReader(CommandType cmdType, string cmdText, params DbParameter[] commandParameters);

        /// <summary>
        /// Returns the column names of the named table.
        /// </summary>
        List<String> GetColumns(string tableName);

        /// <summary>
        /// 执行返回数据库返回Dataset
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        DataSet ExecuteDataSet(CommandType cmdType, string cmdText, params DbParameter[] commandParameters);

        /// <summary>
        /// 执行非查询操作
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        int ExecteNonQuery(CommandType cmdType, string cmdText, params DbParameter[] commandParameters);

        /// <summary>
        /// Reports whether the named table exists, so a caller can check before reading or writing
        /// it.
        /// </summary>
        bool IsExistsTable(string tableName);

    }
}
