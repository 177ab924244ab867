/*
 * Checks how EDIMapServer splits an EDI map's key rows by key type into a field map and key lists,
 * and where it finds the source keys of the head and of an entry. The map is built in memory from
 * hand-registered DynamicObjectTypes that carry only the collections and properties the server
 * reads, so no host or database is involved.
 */
using System.Collections.Generic;
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Xunit;

namespace IntegrationService.Tests
{
    public class EDIMapServerTests
    {
        /// <summary>
        /// Collection properties are registered with their item types before the map is created, so
        /// each collection exists on the new object and can be cast and filled.
        /// </summary>
        private static DynamicObject EdiMap()
        {
            var keyRow = new DynamicObjectType("FBillKeyFieldEDIMap");
            var field = new DynamicObjectType("FEDIBillFields");
            var entry = new DynamicObjectType("FEDIBillEntry");
            entry.Register(new DynamicProperty("FEDIBillFields") { CollectionItemType = field });
            var head = new DynamicObjectType("Bas_BillEDIMap");
            head.Register(new DynamicProperty("FBillKeyFieldEDIMap") { CollectionItemType = keyRow });
            head.Register(new DynamicProperty("FEDIBillEntry") { CollectionItemType = entry });
            var map = new DynamicObject(head);
            map["FEDITable"] = "T_EDI_H100001";
            map["FEDIPKField"] = "FEDIH100001";
            var keys = (DynamicObjectCollection)map["FBillKeyFieldEDIMap"];
            // Each tuple is key type, key field, mapped column. Types 0, 1, 2 and 4 appear once
            // each, and no key uses type 3.
            foreach (var (type, key, column) in new[] { ("0", "FSRCID", "FEDIF1"), ("1", "FBILLNO", "FEDIF2"), ("2", "FNumber", "FEDIF3"), ("4", "FName", "FEDIF4") })
            {
                var row = new DynamicObject(keyRow);
                row["FKeyType"] = type; row["FKeyField"] = key; row["FMapField"] = column;
                keys.Add(row);
            }
            var entryRow = new DynamicObject(entry);
            entryRow["FEntity"] = "FEntity";
            var fields = (DynamicObjectCollection)entryRow["FEDIBillFields"];
            // The entity-key field gives the entry's own source key. The other field links the
            // entry to the head through FPSourceField, which names the head's type-0 key FSRCID.
            var pk = new DynamicObject(field); pk["FIsEntityKey"] = true; pk["FSourceField"] = "FENTRYID";
            var fk = new DynamicObject(field); fk["FIsEntityKey"] = false; fk["FSourceField"] = "FPARENTID"; fk["FPSourceField"] = "FSRCID";
            fields.Add(pk); fields.Add(fk);
            ((DynamicObjectCollection)map["FEDIBillEntry"]).Add(entryRow);
            return map;
        }

        [Fact]
        public void KeyRowsBecomeFieldMapsAndKeyLists()
        {
            var server = new EDIMapServer(EdiMap());

            Assert.Equal("T_EDI_H100001", server.MapTable);
            Assert.Equal("FEDIH100001", server.TargetMapPkField);
            // Only the type-0 row gives a source-to-column map, with FSRCID stored in FEDIF1.
            Assert.Equal(new Dictionary<string, string> { { "FSRCID", "FEDIF1" } }, server.GetFieldMap(EDIMapServer.SourcePkFieldType));
            Assert.Equal(new[] { "FBILLNO" }, server.SourceBillPKFields);
            Assert.Equal(new[] { "FNumber" }, server.TargetBillPKFields);
            Assert.Equal(new[] { "FName" }, server.TargetViewFields);
            // No key row has the source-view type, so that list is empty while its field map is
            // null.
            Assert.Empty(server.SourceViewFields);
            Assert.Null(server.GetFieldMap(EDIMapServer.SourceViewFieldType));
            // The head's source keys come from the type-0 key rows. An entry's source keys come
            // from its FIsEntityKey field.
            Assert.Equal(new[] { "FSRCID" }, server.GetSourcePKFields("FBillHead"));
            Assert.Equal(new[] { "FENTRYID" }, server.GetSourcePKFields("FEntity"));
        }
    }
}
