/*
 * Builds the IntegrationConnection that a sync call takes, by loading a saved BAS_DBConnection
 * record and copying its fields by name, with the password as the record holds it, so tests reach
 * the service with what a user saved.
 */
using Kingdee.BOS.BusinessEntity.Integration;

namespace IntegrationService.Tests
{
    public static class Browse
    {
        /// <summary>The connection settings the host hands in, from a BAS_DBConnection record.</summary>
        public static IntegrationConnection Connection(StandInFixture host, long id)
        {
            var c = Scenario.Load(host, "BAS_DBConnection", id);
            return new IntegrationConnection
            {
                DBType = c["DBType"] as string, Ip = c["ConnectionIP"] as string, Port = c["Port"] as string, Instance = c["DBName"] as string,
                UserName = c["UserName"] as string, Password = c["Password"] as string, DataBaseInstance = c["DBEntity"] as string,
            };
        }
    }
}
