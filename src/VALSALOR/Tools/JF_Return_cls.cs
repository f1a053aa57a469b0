using System;

namespace VALSALOR.Tools
{
/// <summary>
/// Result of a call that throws nothing: Ex and ExMsg hold the last error, null and "" when OK.
/// </summary>
public class JF_Return_cls
{
	private Exception _Ex;
	private string _ExMsg;

	public JF_Return_cls()
	{
		this.ResetToDefaultValues();
	}

	public Exception Ex {
	get {
		return this._Ex;
	}
	set {
		this._Ex = value;
	}
	}

	public string ExMsg {
	get {
		return this._ExMsg;
	}
	set {
		this._ExMsg = value;
	}
	}

	public void ResetToDefaultValues()
	{
		this.ResetResultValuesToOk();
	}

	public void ResetResultValuesToOk()
	{
		this.Ex = null;
		this.ExMsg = "";
	}
}
}
