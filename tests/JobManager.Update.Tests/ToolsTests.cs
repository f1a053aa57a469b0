/*
 * Checks VALSALOR.Tools helpers on fixed inputs: log column padding, path splitting for local
 * paths and web addresses, message box titles, an XML round trip and its failure on a missing
 * file, the stopwatch report, ordered replace rules and Nz.
 */
using System;
using System.IO;
using System.Threading;
using VALSALOR.Tools;
using Xunit;

namespace JobManager.Update.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void LogColumnIsPaddedToElevenThenSuffixed()
        {
            // "Start" has 5 characters, so six dots bring it to 11, and then ": " is appended,
            // giving 13 characters.
            Assert.Equal("Start......: ", JF_ToolsString.StringFillToLengthR("Start", 11, ".", ": "));
            Assert.Equal("Files......: ", JF_ToolsString.StringFillToLengthR("Files", 11, ".", ": "));
        }

        [Fact]
        public void ParsePathSplitsLocalPathsAndHttpAddresses()
        {
            // Web addresses are split at their last slash just like local paths.
            Assert.Equal("01-App.zip", JF_ToolsFile.ParsePath_NE("http://host/dir/01-App.zip"));
            Assert.Equal("01-App", JF_ToolsFile.ParsePath_N("http://host/dir/01-App.zip"));
            // Only the last dot starts the extension, so ".Custom" stays in the name.
            Assert.Equal("11-Documentation.Custom", JF_ToolsFile.ParsePath_N(@"C:\root\92-Update\11-Documentation.Custom.zip"));
            Assert.Equal(".zip", JF_ToolsFile.ParsePath_E("/root/92-Update/01-App.ZIP".ToLower()));
            Assert.Equal(@"C:\Temp", JF_ToolsFile.ParsePath_DP(@"C:\Temp\tmp1A2B.tmp"));
            Assert.Equal(@"C:\Temp\tmp1A2B", JF_ToolsFile.ParsePath_DPN(@"C:\Temp\tmp1A2B.tmp"));
            // A name without a dot has an empty extension.
            Assert.Equal("", JF_ToolsFile.ParsePath_E("/root/README"));
        }

        [Fact]
        public void MsgboxTitleComesFromTheTextWhenEmpty()
        {
            // With no title set, the title is the prefix, the first line of the text, ".. ->" and
            // the first 48 characters of what follows. A title that is set is shown after the
            // prefix and a space.
            JF_Msgbox box = new JF_Msgbox("App:");
            box.MsgBoxText = "first line\r\n" + new string('x', 100);
            Assert.Equal("App: first line.. ->" + new string('x', 48), box.MsgBoxTitel);

            box.MsgBoxTitel = "Own title";
            Assert.Equal("App: Own title", box.MsgBoxTitel);
        }

        /// <summary>
        /// Public, with public fields, as XmlSerializer requires for the types it writes and reads.
        /// </summary>
        public class Settings_cls
        {
            public string Name;
            public int Count;
        }

        [Fact]
        public void ObjectSerializationWritesXmlAndReadsItBack()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            JF_ObjectSerialization_cls serializer = new JF_ObjectSerialization_cls();
            serializer.WriteToXML_DPNE(new Settings_cls { Name = "Jobs", Count = 3 }, file);
            Settings_cls read = serializer.ReadFromXML_DPNE<Settings_cls>(file);
            File.Delete(file);

            Assert.Null(serializer.ReturnValues.Ex);
            Assert.Equal("Jobs", read.Name);
            Assert.Equal(3, read.Count);
            // Non-ASCII characters must appear as written, not as character entities.
            Assert.Contains("<Name>Größe</Name>", serializer.toStringConvert(new Settings_cls { Name = "Größe" }));
        }

        [Fact]
        public void ObjectSerializationOfAMissingFileGivesTheDefaultAndTheError()
        {
            JF_ObjectSerialization_cls serializer = new JF_ObjectSerialization_cls();
            // Reading a file that doesn't exist returns null and keeps the FileNotFoundException
            // and a message instead of throwing.
            Settings_cls read = serializer.ReadFromXML_DPNE<Settings_cls>(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));

            Assert.Null(read);
            Assert.IsType<FileNotFoundException>(serializer.ReturnValues.Ex);
            Assert.StartsWith("reading XML File:", serializer.ReturnValues.ExMsg);
        }

        [Fact]
        public void StopwatchResultsListEachWatchWithItsShare()
        {
            // Only Extract is timed, so it holds the whole share of 100 and Copy, never started,
            // shows 0. The lines are the title, the total, then one line per watch, each padded
            // with dots to one column.
            JF_Stopwatchs_cls watches = new JF_Stopwatchs_cls("Run");
            JF_Stopwatch_cls extract = watches.AddNewStopWatch("Extract");
            watches.AddNewStopWatch("Copy");
            extract.Start();
            Thread.Sleep(20);
            extract.Stop();

            string[] lines = watches.ResultsPrint().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.StartsWith("Run.................................: ", lines[0]);
            Assert.StartsWith("Total Time (TT).....................: ", lines[1]);
            Assert.StartsWith("Extract.............................: ", lines[2]);
            Assert.Contains("100", lines[2]);
            Assert.StartsWith("Copy................................: ", lines[3]);
            Assert.Contains(" 0", lines[3]);
        }

        [Fact]
        public void ReplaceAppliesActiveRulesInOrder()
        {
            JF_Replace_cls replace = new JF_Replace_cls();
            replace.ReplaceRules.Add(new JF_Replace_cls.ReplaceRule_cls { ReplFromStr = "a", ReplToStr = "b" });
            replace.ReplaceRules.Add(new JF_Replace_cls.ReplaceRule_cls { ReplFromStr = "b", ReplToStr = "c" });
            replace.ReplaceRules.Add(new JF_Replace_cls.ReplaceRule_cls { ReplFromStr = "c", ReplToStr = "d", Active = false });

            // Each active rule runs on the result of the one before it: "xab" becomes "xbb" by a
            // to b, then "xcc" by b to c. The inactive rule from c to d is skipped.
            Assert.Equal("xcc", replace.ReplcaseExecute("xab"));
        }

        [Fact]
        public void NzReplacesNullAndDbNullOnly()
        {
            Assert.Equal("none", JF_NullValues_NZ.NullValues.Nz(null, "none"));
            Assert.Equal("none", JF_NullValues_NZ.NullValues.Nz(DBNull.Value, "none"));
            // Nz<int> converts "42" to the number. A string that doesn't convert gives the default
            // -1 instead of throwing.
            Assert.Equal(42, JF_NullValues_NZ.NullValues.Nz<int>("42", -1));
            Assert.Equal(-1, JF_NullValues_NZ.NullValues.Nz<int>("not a number", -1));
        }
    }
}
