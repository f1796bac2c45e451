/*
 * Drives the real MZTapeLoad form with the settings from App.config, reaching its private controls
 * and handlers by name through reflection. Field reads a control and Call invokes a handler, so
 * these names must match the form's members. Drop imitates Explorer by passing a FileDrop
 * DataObject to the drag-drop handler. The tests cover the default settings, the enabled states
 * that follow the mode boxes, de-duplicated listing, deletion, conversion, and the write-back of
 * settings into the program's config. Parallel runs are switched off for the assembly because one
 * test changes the process's current directory and rewrites its config file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MZTapeLoad.Tests
{
	// The form's jobs, through the real form; it reads the settings of src/App.config.
	public class FormTests
	{
		static T Field<T>(Form form, string name)
		{
			// A misspelled name makes GetField return null, and the cast then throws
			// NullReferenceException.
			return (T)typeof(MZTapeLoad).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		static void Call(Form form, string name, params object[] args)
		{
			// Exceptions thrown by the handler arrive wrapped in TargetInvocationException.
			typeof(MZTapeLoad).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		static void Drop(Form form, params string[] files)
		{
			DataObject data = new DataObject(DataFormats.FileDrop, files);
			// The form itself is the sender, and the event has no key state, a (0,0) position and
			// every effect allowed.
			Call(form, "MZTapeLoad_DragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
		}

		static object[] Listed(Form form)
		{
			return Field<ListBox>(form, "lboxFileList").Items.Cast<object>().ToArray();
		}

		[Fact]
		public void StartLoadsSettingsAndModesSetEnabledStates()
		{
			using (MZTapeLoad form = new MZTapeLoad())
			{
				CheckBox auto = Field<CheckBox>(form, "chkAuto"), bitSave = Field<CheckBox>(form, "chkBitSave");
				Control[] manual = { Field<CheckBox>(form, "chkReverse"), bitSave, Field<Label>(form, "lbBitHold"), Field<NumericUpDown>(form, "numBitHold") };
				// App.config defaults: only Auto checked, bit hold 0, wait 4, threshold 32.
				Assert.Equal(new[] { true, false, false, false }, new[] { "chkAuto", "chkReverse", "chkBitSave", "chkDatFile" }.Select(name => Field<CheckBox>(form, name).Checked));
				Assert.Equal(new[] { 0m, 4m, 32m }, new[] { "numBitHold", "numWait", "numThreshold" }.Select(name => Field<NumericUpDown>(form, name).Value));
				// With Auto on, the reverse, bit-save and bit-hold controls are all disabled.
				Assert.All(manual, control => Assert.False(control.Enabled));

				auto.Checked = false;
				Assert.All(manual, control => Assert.True(control.Enabled));
				bitSave.Checked = true;
				// Checking bit save disables the hold label and number, but reverse and bit save
				// stay enabled.
				Assert.Equal(new[] { true, true, false, false }, manual.Select(control => control.Enabled));
			}
		}

		[Fact]
		public void DropListsEachPathOnce()
		{
			using (MZTapeLoad form = new MZTapeLoad())
			{
				// Duplicates within one drop and across drops appear once, kept in order of first
				// drop.
				Drop(form, "a.wav", "b.wav", "a.wav");
				Drop(form, "b.wav");
				Assert.Equal(new object[] { "a.wav", "b.wav" }, Listed(form));
			}
		}

		[Fact]
		public void DeleteRemovesSelectedPathsThatCanBeDroppedAgain()
		{
			using (MZTapeLoad form = new MZTapeLoad())
			{
				Drop(form, "a.wav", "b.wav", "c.wav");
				ListBox list = Field<ListBox>(form, "lboxFileList");
				list.SetSelected(0, true);
				list.SetSelected(2, true);
				Call(form, "btnDelete_Click", null, EventArgs.Empty);
				Assert.Equal(new object[] { "b.wav" }, Listed(form));
				// A deleted path is accepted again and goes to the end of the list.
				Drop(form, "a.wav");
				Assert.Equal(new object[] { "b.wav", "a.wav" }, Listed(form));
			}
		}

		[Fact]
		public void CreateConvertsListedWavAndUnlistsIt()
		{
			string wav = Tape.Wav(Path.Combine(Tape.TempFolder(), "game.wav"), Tape.Bits(Tape.Header(5), Tape.Body), MZTape.DefaultWait, false);
			using (MZTapeLoad form = new MZTapeLoad())
			{
				Drop(form, wav);
				Call(form, "btnCreateMZT_Click", null, EventArgs.Empty);
				// A converted file leaves the list; the .mzt is checked once the form is disposed.
				Assert.Empty(Listed(form));
			}
			Assert.Equal(Tape.Header(5).Concat(Tape.Body), File.ReadAllBytes(Path.ChangeExtension(wav, ".mzt")));
		}

		[Fact]
		public void QuitWritesSettingsIntoConfig()
		{
			// started from another folder, as from a shortcut: the config beside the program is written
			string current = Environment.CurrentDirectory, config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			string saved = File.ReadAllText(config);
			Environment.CurrentDirectory = Tape.TempFolder();
			XmlDocument doc = new XmlDocument();
			try
			{
				using (MZTapeLoad form = new MZTapeLoad())
				{
					form.Show();
					Field<CheckBox>(form, "chkAuto").Checked = false;
					Field<NumericUpDown>(form, "numWait").Value = 7;
					Call(form, "btnQuit_Click", null, EventArgs.Empty);
				}
				// Loaded inside try, before finally puts the saved text back.
				doc.Load(config);
			}
			finally
			{
				Environment.CurrentDirectory = current;
				File.WriteAllText(config, saved);
			}
			Assert.Equal("False", doc.SelectSingleNode("//add[@key='Auto.Checked']/@value").Value);
			Assert.Equal("7", doc.SelectSingleNode("//add[@key='Wait.Value']/@value").Value);
			// Threshold was not changed, yet its value is still written.
			Assert.Equal("32", doc.SelectSingleNode("//add[@key='Threshold.Value']/@value").Value);
		}
	}
}
