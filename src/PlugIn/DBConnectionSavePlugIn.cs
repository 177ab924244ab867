using System.Data;
using System.Text;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// Before the save transaction, replaces each non-blank Password with ciphertext produced by
    /// ConfidentialDataSecurityUtil.
    /// </summary>
    [Description("数据库连接保存插件")]
    public class DBConnectionSavePlugIn : AbstractOperationServicePlugIn
    {
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            foreach (var item in e.DataEntitys)
            {
                var password = item["Password"].ToString();
                if (!string.IsNullOrWhiteSpace(password))
                {
                    var bytePassword = Encoding.BigEndianUnicode.GetBytes(password);
                    // A value whose first UTF-16BE byte is 0x4E and that is the one already stored
                    // is left as is, so a password is not encrypted a second time on a later save;
                    // a typed password that merely starts with such a character is still encrypted.
                    if (bytePassword[0] == 0x4E && password == (ServiceHelper.GetService<Contracts.IViewService>().LoadSingle(this.Context, item["Id"], item.DynamicObjectType)?["Password"] as string))
                    {
                        continue;
                    }
                    item["Password"] = Util.ConfidentialDataSecurityUtil.CipherText(password);
                }
            }
            base.BeginOperationTransaction(e);
        }
    }
}
