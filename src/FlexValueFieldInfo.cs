/*
 * Holds the working state for one related flex group field during sync: its base data fields,
 * plain fields, source key fields and the name maps between source and target.
 */
using Kingdee.BOS.Core.Metadata.FieldElement;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.IntegrationService
{
	/// <summary>
	/// 辅助属性基础资料字段
	/// </summary>
	internal class FlexValueFieldInfo
	{
		public RelatedFlexGroupField CurFlexValueField { get; set; }
		public List<BaseDataFieldInfo> BaseDataInfoList { get; set; }
		public List<string> SourceBillPKFields { get; set; }
		public List<Field> NormalField { get; set; }
		public Dictionary<string, string> DestSourceDic { get; set; }
		public Dictionary<string, string> LookupObjDestDic { get; set; }
		public string SourceAlias { get; set; }
		public string TableTempName { get; set; }
		public string SourceTable { get; set; }
		public string SourcePKField { get; set; }
		public bool HasMap { get; set; }
		public string SourceField { get; set; }
		public Dictionary<string, string> tempDic { get; set; }

		public FlexValueFieldInfo()
		{
			this.BaseDataInfoList = new List<BaseDataFieldInfo>();
			// DestSourceDic, LookupObjDestDic and tempDic all match keys ignoring case. The string
			// and flag properties start as null or false until a caller sets them.
			this.DestSourceDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			this.LookupObjDestDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			this.tempDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			this.NormalField = new List<Field>();
			this.SourceBillPKFields = new List<string>();
		}
	}
}
