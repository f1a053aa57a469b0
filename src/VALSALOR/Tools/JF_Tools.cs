/*
 * Provides small helpers: a message box that builds its title from the text when none is given,
 * XML file and string serialization that records failures on a shared return object instead of
 * throwing, a group of named stopwatches that prints a timing table with each one's share of the
 * total, and an ordered list of text replacement rules. Each class keeps state in fields that
 * later calls read. Results therefore depend on call order: a message box title, for instance, is
 * derived from whatever text is set at the moment the title is read.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml.Serialization;
using System;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Windows.Forms;

namespace VALSALOR.Tools
{
/// <summary>
/// Wraps Interaction.MsgBox so every dialog title starts with a fixed application prefix. The last
/// text, style and result stay readable on the instance after show returns.
/// </summary>
public class JF_Msgbox
{
	//Benamung in Klasse + MsgBox + JF_ = Msgbox_JF so sind diese auch im Intellisense anzeige durch ihr A zsammen
	private string ApplTitleStartWith_lcls;
	/// <summary>
	/// An empty value here means the title is filled from the message text the next time
	/// MsgBoxTitel is read.
	/// </summary>
	private string MsgBoxTitel_lcls;
	private string MsgBoxText_lcls;
	private Microsoft.VisualBasic.MsgBoxStyle MsgBoxStyle_lcls;
	private Microsoft.VisualBasic.MsgBoxResult MsgBoxResult_lcls;
	public JF_Msgbox(string ApplTitleStartWith_inStr) //Constructor
	{
		this.Reset();
		this.ApplTitleStartWith = ApplTitleStartWith_inStr;
	}
	public string ApplTitleStartWith {
	get {
		return this.ApplTitleStartWith_lcls;
	}
	set {
		this.ApplTitleStartWith_lcls = value;
	}
	}
	public string MsgBoxTitel
	{
		get {
			// The getter caches its fallback: once filled from the text, the title keeps that
			// value until something sets it again. Reset and show both set it.
			if (Operators.CompareString(this.MsgBoxTitel_lcls, "", true) == 0) {
				this.MsgBoxTitel_lcls = Strings.Left(this.MsgBoxText, 60);
			}
			// Example: prefix "App", title empty, text "Line1\r\nLine2" gives the title "App
			// Line1.. ->Line2". Strings.Left returns the whole text when it is shorter than 60
			// characters.
			return (this.ApplTitleStartWith + " " + this.MsgBoxTitel_lcls).Replace("\r\n", ".. ->");
		}
		set {
			this.MsgBoxTitel_lcls = value;
		}
	}
	public string MsgBoxText {
		get {
			return this.MsgBoxText_lcls;
		}
		set {
			this.MsgBoxText_lcls = value;
		}
	}
	/// <summary>
	/// Setting this clears title and style before storing the text, so a fresh message does not
	/// inherit the previous title.
	/// </summary>
	public string MsgBoxText_With_Reset {
		get {
			return this.MsgBoxText;
		}
		set {
			Reset();
			this.MsgBoxText = value;
		}
	}
	public Microsoft.VisualBasic.MsgBoxStyle MsgBoxStyle {
		get {
			return this.MsgBoxStyle_lcls;
		}
		set {
			this.MsgBoxStyle_lcls = value;
		}
	}
	public Microsoft.VisualBasic.MsgBoxResult MsgBoxResult
	{
		get {
			return this.MsgBoxResult_lcls;
		}
		set {
			this.MsgBoxResult_lcls = value;
		}
	}
	/// <summary>
	/// The constructor calls this before storing the prefix, and the prefix is left untouched here.
	/// The Information style set here is overwritten by show, whose default style is OkOnly.
	/// </summary>
	public void Reset()
	{
		this.MsgBoxTitel = "";
		this.MsgBoxText = "";
		this.MsgBoxStyle = Microsoft.VisualBasic.MsgBoxStyle.Information;
	}
	public Microsoft.VisualBasic.MsgBoxResult show(string MsgBoxText_instr = "", Microsoft.VisualBasic.MsgBoxStyle MsgBoxStyle_in = Microsoft.VisualBasic.MsgBoxStyle.OkOnly, string MsgBoxTitel_instr = "")
	{
		// Text must be set before the title. An empty title argument then makes the getter derive
		// the title from this new text rather than from the old one.
		this.MsgBoxText = MsgBoxText_instr;
		this.MsgBoxTitel = MsgBoxTitel_instr;
		this.MsgBoxStyle = MsgBoxStyle_in;

		this.MsgBoxResult = Microsoft.VisualBasic.Interaction.MsgBox(this.MsgBoxText, this.MsgBoxStyle, this.MsgBoxTitel);
		return this.MsgBoxResult;
	}
}

/// <summary>
/// Serializes objects to and from XML files or strings. Its file methods catch every exception,
/// store it in ReturnValues and return normally, so callers must check ReturnValues after each
/// call.
/// </summary>
public class JF_ObjectSerialization_cls
{
	private JF_Return_cls ReturnValues_Obj;
	public JF_ObjectSerialization_cls() //Constructor
	{
		this.ReturnValues_Obj = new JF_Return_cls();
	}
	public JF_Return_cls ReturnValues {
	get {
		return this.ReturnValues_Obj;
	}
	set {
		this.ReturnValues_Obj = value;
	}
	}
	public void ResetToDefaultValues()
	{
		this.ReturnValues.ResetToDefaultValues();
	}

    public t ReadFromXML_DPNE<t>(string XMLFile_DPNE, Nullable<TimeSpan> timeout = null)
	{
	    // The read default is code page 1252, as for the write overloads.
	    return ReadFromXML_DPNE<t>(XMLFile_DPNE, Encoding.GetEncoding(1252), timeout);
    }
    /// <summary>
    /// Opens the file for shared reading and reads it whole into memory, replacing character 1,
    /// before a single Deserialize call. On success the return values are set to OK. On any
    /// failure, including a missing file or bad XML, the exception is stored and default(t) is
    /// returned, which is null for reference types.
    /// </summary>
    public t ReadFromXML_DPNE<t>(string XMLFile_DPNE, Encoding encoding, Nullable<TimeSpan> timeout = null)
    {
		t objTestObj = default(t);
		XmlSerializer mySerializer = default(XmlSerializer);
		FileStream myFileStream = default(FileStream);
		StreamReader myStreamReader = default(StreamReader);
		try {
			mySerializer = new XmlSerializer(typeof(t));
			// The optional timeout is passed through to JF_ToolsFile.FileStreamGet unchanged.
			myFileStream = JF_ToolsFile.FileStreamGet(XMLFile_DPNE, FileMode.Open, FileAccess.Read, FileShare.Read, timeout);
			using (myFileStream) {
				myStreamReader = new StreamReader(myFileStream, encoding);
				using (myStreamReader) {
                    // der Gesamte Stringes wird zuerst im speicher konvertiert danach erfolgt der deserialize
                    var xmlFixedStream = ReplaceInvalidCharsinXml(myStreamReader, encoding);
                    using (xmlFixedStream) {
                        objTestObj = Conversions.ToGenericParameter<t>(mySerializer.Deserialize(xmlFixedStream));
					}
				}
			}
			this.ReturnValues.ResetResultValuesToOk();
			return objTestObj;

		} catch (Exception excep) {
			this.ReturnValues.Ex = excep;
			this.ReturnValues.ExMsg = "reading XML File:" + XMLFile_DPNE;
		}

		return default(t);
	}

    // Resion: necause no xml Document will fail on  Invalid character!  For example: Chr(1).
    // the whole string hast to be saved into memory. but it works with just one deserialize
    public MemoryStream ReplaceInvalidCharsinXml(StreamReader orgFileStream_p, Encoding encoding)
    {
        // The caller owns the returned stream; ReadFromXML_DPNE disposes it in a using block after
        // deserializing.
        var memoryStream = new MemoryStream();
        var sw = new StreamWriter(memoryStream, encoding);
        // the xml file has to be copied into memory fixxed
        // It looks as if this is the fastest seening to other method
        // that might be more readible but they werer significant a ;ittle slower
        var allcontents = orgFileStream_p.ReadToEnd();
        // Character 1 is replaced by a space (32) so the XML reader does not reject it; no other
        // characters are touched.
        var allcontentsFixed = allcontents.Replace((char)1, (char)32);
        sw.Write(allcontentsFixed);
        // The writer is flushed but not disposed, because disposing a StreamWriter also closes the
        // MemoryStream it writes to. The seek rewinds the stream so the deserializer reads from
        // the first byte.
        sw.Flush();
        memoryStream.Seek(0, SeekOrigin.Begin);
        return memoryStream;
    }

    public void WriteToXML_DPNE(object ObjectToSerialize, string XMLFile_DPNE, Nullable<TimeSpan> timeout = null)
	{
		this.WriteToXML_DPNE(ObjectToSerialize, XMLFile_DPNE, Encoding.GetEncoding(1252), timeout);
	}
	/// <summary>
	/// FileMode.Create overwrites an existing file, and FileShare.None keeps other readers out
	/// while writing. The serializer type is taken from the object's runtime type, so a null object
	/// throws inside the try and is recorded in ReturnValues.
	/// </summary>
	public void WriteToXML_DPNE(object ObjectToSerialize, string XMLFile_DPNE, Encoding encoding, Nullable<TimeSpan> timeout = null)
	    {
		try {
			XmlSerializer mySerializer = new XmlSerializer(ObjectToSerialize.GetType());
			FileStream myFileStream = JF_ToolsFile.FileStreamGet(XMLFile_DPNE, FileMode.Create, FileAccess.Write, FileShare.None, timeout);
			using (myFileStream) {
				StreamWriter myStreamWriter = new StreamWriter(myFileStream, encoding);
				using (myStreamWriter) {
					mySerializer.Serialize(myStreamWriter, ObjectToSerialize);
					myStreamWriter.Close();
				}
			}
			this.ReturnValues.ResetResultValuesToOk();
		} catch (Exception excep) {
			this.ReturnValues.Ex = excep;
			        this.ReturnValues.ExMsg = "writing XML_File:" + XMLFile_DPNE;
		}
	}
	
	public string toStringConvert(object ObjectToSerialize)
	{
		return this.toStringConvert(ObjectToSerialize, Encoding.GetEncoding(1252));
	}

	/// <summary>
	/// Unlike the file methods, this has no try block, so serializer exceptions reach the caller.
	/// </summary>
	public string toStringConvert(object ObjectToSerialize, Encoding encoding)
	{
        XmlSerializer mySerializer = new XmlSerializer(ObjectToSerialize.GetType());
        MemoryStream myFileStream = new MemoryStream();
        StreamWriter myStreamWriter = new StreamWriter(myFileStream, encoding);
        mySerializer.Serialize(myStreamWriter, ObjectToSerialize);
        // The flush pushes the writer's buffered bytes into the MemoryStream; without it the
        // reader could see an empty or truncated document.
        myStreamWriter.Flush();
       StreamReader myStreamReader = new StreamReader(myFileStream, encoding);
       myStreamReader.BaseStream.Seek(0, SeekOrigin.Begin);
       string strReturn = myStreamReader.ReadToEnd();
       return strReturn;
    }
}


/// <summary>
/// Stopwatch Batch
/// </summary>
/// <remarks></remarks>
public class JF_Stopwatchs_cls : IDisposable
{
	/// <summary>
	/// Watches in the order they were added; ResultsPrint lists them in this order.
	/// </summary>
	private List<JF_Stopwatch_cls> StopWatch_Objs;
	/// <summary>
	/// Holds only the watch from the most recent loop; no method reads it outside the loop that
	/// sets it.
	/// </summary>
	private JF_Stopwatch_cls stopWatch;
	private string _Title;
	private string _ProcessCurTitleDetails;

	public JF_Stopwatchs_cls(string Titel_p) : this()
	{
		this.Title = Titel_p;
	}

	/// <summary>
	/// The reset at the end loops over the new, empty list and therefore changes nothing.
	/// </summary>
	public JF_Stopwatchs_cls()
	{
		this.StopWatch_Objs = new List<JF_Stopwatch_cls>();
		this.Title = "Stopwatches";
		this.ProcessCurTitleDetails = "";
		ResetToDefaultValue();
	}

	public string Title {
	get {
		return this._Title;
	}
	set {
            this._Title = value;
        }
	}

	public string ProcessCurTitleDetails {
	get {
		return this._ProcessCurTitleDetails;
	}
	set {
            this._ProcessCurTitleDetails = value;
        }
	}

	public void ResetToDefaultValue()
	{
		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			this.stopWatch.ResetToDefaultValue();
		}
	}

	/// <summary>
	/// The same instance may be added more than once; it is then counted once per entry in the
	/// total and listed once per entry.
	/// </summary>
	public JF_Stopwatch_cls AddStopWatch(JF_Stopwatch_cls Stopwatch_p)
	{
		this.StopWatch_Objs.Add(Stopwatch_p);
		return Stopwatch_p;
	}

	public JF_Stopwatch_cls AddNewStopWatch(string name)
	{
		var newStopWatch = new JF_Stopwatch_cls(name);
		this.StopWatch_Objs.Add(newStopWatch);
		return newStopWatch;
	}

	public void StartAll()
	{
		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			this.stopWatch.Start();
		}
	}

	public void StopAll()
	{
		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			this.stopWatch.Stop();
		}
	}
	public void ResetAll()
	{
		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			this.stopWatch.Reset();
		}
	}

	/// <summary>
	/// Builds a header line with the title, the optional details and the current date and time,
	/// then a total line, then one line per watch showing its share of the summed elapsed time.
	/// Watches still running are read at their current value.
	/// </summary>
	public string ResultsPrint()
	{
		string ResultsStr = "";
        
		long TimeSumTics = 0;
		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			// The sum is checked, so an overflowing total throws OverflowException instead of
			// wrapping.
			TimeSumTics = checked(TimeSumTics + this.stopWatch.TimeTicks);
		}
		
		if (Operators.CompareString(this.ProcessCurTitleDetails, "", true) != 0) {
			ResultsStr = JF_ToolsString.StringPadRight(this.Title, JF_Stopwatch_cls.FirstColWith, '.', ": ", '~') +
			             this.ProcessCurTitleDetails + "\r\n" + JF_ToolsString.StringPadRight("Date Time", JF_Stopwatch_cls.FirstColWith, '.', ": ", '~') +
			             Microsoft.VisualBasic.DateAndTime.Now;
		} else {
			ResultsStr = JF_ToolsString.StringPadRight(this.Title, JF_Stopwatch_cls.FirstColWith, '.', ": ", '~') + Microsoft.VisualBasic.DateAndTime.Now;
		}

		ResultsStr = ResultsStr + "\r\n" + JF_ToolsString.StringPadRight("Total Time (TT)", JF_Stopwatch_cls.FirstColWith, '.', ": ", '~') +
		             string.Format("[{0,9:F4}(sec)]", new TimeSpan(TimeSumTics).TotalSeconds);

		foreach (JF_Stopwatch_cls stopWatch in this.StopWatch_Objs) {
			this.stopWatch = stopWatch;
			ResultsStr = ResultsStr + "\r\n" + this.stopWatch.TimeDuraAsProzentAnteil_str(TimeSumTics);
		}

		return ResultsStr + "\r\n";
	}
	
	 #region "IDisposable Member"

	/// <summary>
	/// Only suppresses finalization; no watches are stopped or released.
	/// </summary>
	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
	#endregion
}


/// <summary>
/// The attribute's false argument makes use of this type a compiler warning, not an error. The
/// class adds nothing beyond forwarding its constructor.
/// </summary>
[Obsolete("Methode ist veraltet bitte ersetzen durch: JF_Stopwatch_cls", false)]
public class JF_StopwatchForPerformance_cls : JF_Stopwatch_cls
{
	// Damit der Compiler nicht mault ...
	public JF_StopwatchForPerformance_cls(string NameIn) : base(NameIn)
	{
	}
}


/// <summary>
/// A named wrapper around System.Diagnostics.Stopwatch. Start after Stop keeps adding to the same
/// elapsed time until Reset or StartReset.
/// </summary>
public class JF_Stopwatch_cls
{
	private Stopwatch _StopWatch_Obj_lp;
	private string _Name;
    /// <summary>
    /// Static and public, so changing it changes the first-column width for every watch and every
    /// group printed afterwards.
    /// </summary>
    public static int FirstColWith = 36;

    /// <summary>
    /// The new watch starts out stopped at zero and begins timing only when Start is called.
    /// </summary>
    public JF_Stopwatch_cls(string NameIn)
	{
		this.StopWatch_Obj_lp = new Stopwatch();
		this.Name = NameIn;
		ResetToDefaultValue();

	}

	public void ResetToDefaultValue()
	{
		this.StopWatch_Obj_lp.Reset();
		this.StopWatch_Obj_lp.Stop();
	}

	private Stopwatch StopWatch_Obj_lp {
	get {
		return this._StopWatch_Obj_lp;
	}
	set {
            this._StopWatch_Obj_lp = value;
        }
	}

	public string Name {
	get {
		return this._Name;
	}
	set {
            this._Name = value;
        }
	}

	public void Start()
	{
		this.StopWatch_Obj_lp.Start();
	}

	[Obsolete("Replace with .Stop (new 9.3.2011) Mfg Renlanix", false)]
	public void StopDo()
	{
		this.StopWatch_Obj_lp.Stop();
	}
	public void Stop()
	{
		this.StopWatch_Obj_lp.Stop();
	}

	public void Reset()
	{
		this.StopWatch_Obj_lp.Reset();
	}

	public void StartReset()
	{
		this.Reset();
		this.Start();
	}

	/// <summary>
	/// These are TimeSpan ticks of 100 ns taken from Elapsed, not Stopwatch.ElapsedTicks, which is
	/// why ResultsPrint can turn the sum back into a TimeSpan.
	/// </summary>
	public long TimeTicks {
	get {
		return this.StopWatch_Obj_lp.Elapsed.Ticks;
	}
	}

	/// <summary>
	/// Exposes the inner Stopwatch, so callers can start, stop or reset it without going through
	/// this class.
	/// </summary>
	public Stopwatch StopWatchProp {
	get {
		return this.StopWatch_Obj_lp;
	}
	}

	public string TimeUsed_str()
	{
		return this.Name + "=" + JF_Time_cls.DurationOfTimeSpann_toStr(this.StopWatch_Obj_lp.Elapsed, 3, "0.00", "(", ")");
	}

	/// <summary>
	/// The last value is this watch's ticks divided by the given total, which the P2 format shows
	/// multiplied by 100. Example: 1 s of a 4 s total prints 25.00 %.
	/// </summary>
	public string TimeDuraAsProzentAnteil_str(long TimeSum_Ticks_p)
	{
		return JF_ToolsString.StringPadRight(this.Name, JF_Stopwatch_cls.FirstColWith, '.', ": ", '~') +
		       string.Format("[{0,9:F4}(sec)/TT:{1:F3}(sec)] [{2,7:P2}]", this.StopWatch_Obj_lp.Elapsed.TotalSeconds, new TimeSpan(TimeSum_Ticks_p).TotalSeconds, (double)this.StopWatch_Obj_lp.Elapsed.Ticks / TimeSum_Ticks_p);
	}
}
public class JF_Replace_cls
{
	private List<ReplaceRule_cls> _ReplaceRules;

	public JF_Replace_cls()
	{
		this.ReplaceRules = new List<ReplaceRule_cls>();
		this.ResetToDefaultValue();
	}

	/// <summary>
	/// this() first creates and clears an empty list, which is then replaced by the caller's list.
	/// The list is kept by reference, not copied, so ResetToDefaultValue later clears the caller's
	/// list too.
	/// </summary>
	public JF_Replace_cls(List<ReplaceRule_cls> ReplaceRules_p) : this()
	{
		this.ReplaceRules = ReplaceRules_p;
	}

	public void ResetToDefaultValue()
	{
		this.ReplaceRules.Clear();
	}

	public List<ReplaceRule_cls> ReplaceRules {
	get {
		return this._ReplaceRules;
	}
	set {
            this._ReplaceRules = value;
        }
	}

	public string ReplcaseExecute(string String_p)
	{
		// The & and | operators evaluate every operand, even for inactive rules, so a null
		// ReplToStr or a null input string throws NullReferenceException.
		foreach (ReplaceRule_cls replaceRule in this.ReplaceRules) {
			// A rule is skipped when its ReplFromStr is empty, or when the text already starts with
			// its non-empty replacement text, compared without case. Rules run in list order, and
			// each one works on the output of the one before.
			if (replaceRule.Active & replaceRule.ReplFromStr != "" & (replaceRule.ReplToStr == "" | !String_p.ToUpper().StartsWith(replaceRule.ReplToStr.ToUpper()))) {
				// String.Replace changes every occurrence. Example: a rule from "ftp" to "sftp"
				// turns "ftp-host" into "sftp-host", but leaves "SFTP-host" unchanged because that
				// text already starts with the replacement.
				String_p = String_p.Replace(replaceRule.ReplFromStr, replaceRule.ReplToStr);
			}
		}
		return String_p;
	}
	/// <summary>
	/// A single replacement rule. A new rule is active, with empty from, to and description
	/// strings; an empty from string makes it do nothing.
	/// </summary>
	public class ReplaceRule_cls
	{

		private bool _Active;
		private string _Description;
		private string _ReplFromStr;
		private string _ReplToStr;
		public ReplaceRule_cls() //Constructor
		{
			this.ResetToDefaultValue();
		}

		public void ResetToDefaultValue()
		{
			this.Active = true;
			this.ReplFromStr = "";
			this.ReplToStr = "";
			this.Description = "";
		}

		public bool Active {
		get {
			return this._Active;
		}
		set {
                this._Active = value;
            }
		}

		public string Description {
		get {
			return this._Description;
		}
		set {
                this._Description = value;
            }
		}

		public string ReplFromStr {
		get {
			return this._ReplFromStr;
		}
		set {
                this._ReplFromStr = value;
            }
		}

		public string ReplToStr {
		get {
			return this._ReplToStr;
		}
		set {
                this._ReplToStr = value;
            }
		}

		public override string ToString()
		{
			// Example output: "Act:True/Desc:/Repl:'a'>'b'".
			return string.Format("Act:{0}/Desc:{1}/Repl:'{2}'>'{3}'", this.Active, this.Description, this.ReplFromStr, this.ReplToStr);
		}
	}
}
}
