// CommandForm.cs

using System.Collections;

namespace SevenZip.CommandLineParser 
{
public class SwitchResult
{
	public bool ThereIs;
	public bool WithMinus;
	/// <summary>
	/// Starts as an empty list rather than null, so entries can be added without a null check.
	/// </summary>
	public ArrayList PostStrings = new ArrayList();
	public int PostCharIndex;
	public SwitchResult()
	{
		ThereIs = false;
	}
}


public class CommandForm
{
	public string IDString = "";
	public bool PostStringMode ;
	/// <summary>
	/// Replaces the empty default of IDString with idString exactly as given, null included.
	/// </summary>
	public CommandForm(string idString, bool postStringMode)
	{
		IDString = idString;
		PostStringMode = postStringMode;
	}
}

class CommandSubCharsSet
{
  public string Chars = "";
  public bool EmptyAllowed;
}

}
