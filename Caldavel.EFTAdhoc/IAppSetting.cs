/*
 * Key/value pair contract that AppSetting implements and ConfigurationHelper returns.
 */
using System.Web;

public interface IAppSetting
{
    string Key { get; set; }
    string Value { get; set; }
}
