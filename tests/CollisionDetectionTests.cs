using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using BelneVel.CollisionDetection.Controls;
using BelneVel.Example;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRLDom;
using BelneVel.PlugIn;
using Xunit;

namespace BelneVel.CollisionDetection.Tests
{
	/// <summary>Drives the plug-in through the stand-in host as the example joins them.</summary>
	public class CollisionDetectionTests : IDisposable
	{
		/// <summary>
		/// Receives Trace output. Trace.WriteLine with a category writes "category: message", which
		/// is why assertions look for "Info: TQM: ...".
		/// </summary>
		private readonly StringWriter messages = new StringWriter();
		private readonly TextWriterTraceListener listener;
		/// <summary>
		/// xUnit creates a new instance for each test, so each test starts from a new controller
		/// state.
		/// </summary>
		private readonly StandInRobot robot = Program.CreateRobot();
		private PlugInBase plugIn;

		public CollisionDetectionTests()
		{
			listener = new TextWriterTraceListener(messages);
			Trace.Listeners.Add(listener);
		}

		public void Dispose()
		{
			// Trace.Listeners is shared by the whole process, so the listener is removed to keep
			// later tests' output out of this writer.
			Trace.Listeners.Remove(listener);
		}

		private TorqueControl Pointer { get { return (TorqueControl)plugIn.Controls["stringMotionPointer"]; } }
		private TorqueControl Offset1 { get { return (TorqueControl)plugIn.Controls["longTqmOffset1"]; } }
		private TorqueControl Offset2 { get { return (TorqueControl)plugIn.Controls["longTqmOffset2"]; } }
		private StatusControl Status { get { return (StatusControl)plugIn.Controls["statusControl"]; } }
		private string Bar { get { return plugIn.thisPlugInDisplay.SoftKeyBar.Name; } }
		private ProgramInterpreter Interpreter { get { return robot.Interpreters[1]; } }

		private void Start() { plugIn = Program.Start(robot); }
		/// <summary>
		/// RawValue converts to the held type and always raises Changed, even when the value stays
		/// the same.
		/// </summary>
		private void Set(string name, object value) { robot.KRLVariables[name].RawValue = value; }
		private object Get(string name) { return robot.KRLVariables[name].Value; }
		private void Press(int key, bool plus) { plugIn.thisPlugInDisplay.ParamKeyBar[key].Press(plus); }

		[Fact]
		public void ConnectsShowsAndDetachesOnHide()
		{
			Start();
			Assert.Equal("skTM_Active", Bar);
			Assert.Equal(Color.Red, Status.BackColorManualState);
			Assert.Equal("O2", plugIn.thisPlugInDisplay.ParamKeyBar[1].Text);
			Set("TQM_TEMP.ID", 1);
			// After hiding, the pointer is expected not to follow changes to TQM_TEMP.ID. After
			// showing again, the plug-in is expected to pick up bTQM_KCPSTATUS, which was set
			// while it was hidden.
			plugIn.HidePlugIn();
			Assert.Equal("", Pointer.StringValue);
			Set("TQM_TEMP.ID", 2);
			Assert.Equal("", Pointer.TorqueMonId);
			Set("bTQM_KCPSTATUS", true);
			plugIn.Show(new object[0]);
			Assert.Equal("skTM_NotActive", Bar);
		}

		[Fact]
		public void SoftkeysSwitchCollisionDetectionOnAndOff()
		{
			Start();
			// Softkey 63 is expected to set bTQM_KCPSTATUS to true and send the activated info
			// line. Softkey 62 is expected to clear it again.
			plugIn.PressSoftKey(63);
			Assert.Equal(true, Get("bTQM_KCPSTATUS"));
			Assert.Equal("On", Status.ManualState);
			Assert.Equal("skTM_NotActive", Bar);
			Assert.Contains("Info: TQM: Collision detection activated", messages.ToString());
			plugIn.PressSoftKey(62);
			Assert.Equal(false, Get("bTQM_KCPSTATUS"));
			Assert.Equal(Color.Red, Status.BackColorManualState);
			Assert.Equal("skTM_Active", Bar);
			Assert.Contains("logCollisionDetectionDeactivated", messages.ToString());
		}

		[Fact]
		public void PointerFollowsMonitorIdAndIP()
		{
			Start();
			Set("TQM_TEMP.ID", 1);
			// With ID 1 and IP "XP1" in "/R1/PROG", the expected pointer is "P1" and "TM1", and
			// the offsets are TM1's O1 and O2, 10 and 20.
			Assert.Equal(new[] { "P1", "TM1", "/R1/PROG", "10", "20" },
				new[] { Pointer.StringValue, Pointer.TorqueMonId, Pointer.StringFilename, Offset1.StringValue, Offset2.StringValue });
			Set("TQM_TEMP.ID", 0);
			Assert.Equal("N. A.", Offset1.StringValue);
			Interpreter.SetIP("XP7", "/R1/OTHER");
			Assert.Equal("P7", Pointer.StringValue);
			Assert.Equal("/R1/OTHER", Pointer.StringFilename);
		}

		[Fact]
		public void OffsetsAreAdjustedSavedAndCancelled()
		{
			Start();
			Set("TQM_TEMP.ID", 1);
			// Key 0 up and key 1 down freeze the edit. Softkey 64 is then expected to write O1
			// 10→11 and O2 20→19, and softkey 65 to drop the next edit, leaving 11 shown.
			Press(0, true);
			Press(1, false);
			Assert.Equal("skTMFreeze", Bar);
			Assert.Equal(Color.Orange, Pointer.ImageBackColor);
			plugIn.PressSoftKey(64);
			Assert.Equal(11, Get("/R1/PROG/TM1.O1"));
			Assert.Equal(19, Get("/R1/PROG/TM1.O2"));
			Assert.Equal("skTM_Active", Bar);
			Press(0, true);
			plugIn.PressSoftKey(65);
			Assert.Equal("11", Offset1.StringValue);
			Assert.Equal("skTM_Active", Bar);
		}

		[Fact]
		public void ControllerStateIsShown()
		{
			Start();
			Set("TQM_TEMP.ID", 1);
			Interpreter.SetProgramState(ProStates.running);
			Assert.Equal("", Pointer.StringValue);
			Assert.Equal("N. A.", Offset1.StringValue);
			Interpreter.SetProgramMode(ProModes.step);
			Assert.False(plugIn.thisPlugInDisplay.ParamKeyBar[0].Enabled);
			robot.ModeOperation = OperationModes.Y1;
			Assert.Equal(Color.Red, Status.BackColorSpsState);
			Set("bTQM_ACTIVE", true);
			Set("bTQM_CYC", true);
			Set("sTQM_SPSACTIVE", true);
			Assert.Equal("On", Status.SpsState);
			Assert.Equal(Color.Lime, Pointer.ImageBackColor);
		}

		[Fact]
		public void LanguageChangesEveryText()
		{
			Start();
			Assert.Equal("Motion pointer", Pointer.GroupBoxDescription);
			plugIn.SetLanguage("de");
			Assert.Equal(new[] { "Kollisionserkennung", "Satzzeiger", "Drehmoment-Offset", "Stoß-Offset", "Statusanzeige", "Handschalter", "SPS-Schalter", "Aus", "Aus" },
				new[] { plugIn.Text, Pointer.GroupBoxDescription, Offset1.GroupBoxDescription, Offset2.GroupBoxDescription,
					Status.GroupBoxDescription, Status.LabelManualState, Status.LabelSpsState, Status.ManualState, Status.SpsState });
		}

		[Fact]
		public void WithoutDynamicModelTheSwitchStaysOff()
		{
			// Both values are set before Start, so the plug-in finds "#NONE" when it connects.
			Set("$ADAP_ACC", "#NONE");
			Set("bTQM_KCPSTATUS", true);
			Start();
			Assert.Equal(false, Get("bTQM_KCPSTATUS"));
			plugIn.PressSoftKey(63);
			Assert.Equal(false, Get("bTQM_KCPSTATUS"));
			Assert.Equal("skTM_Active", Bar);
			Assert.Contains("Info: TQM: Collision detection needs the dynamic model option", messages.ToString());
		}

		[Fact]
		public void OffsetsStayWithinRangeAndIdZeroIgnoresKeys()
		{
			Start();
			Press(0, true);
			Assert.Equal("", Offset1.StringValue);
			Assert.NotEqual("skTMFreeze", Bar);
			// The values are set to 100 and 0 so that pressing up on O1 and down on O2 is expected
			// to leave them unchanged at those limits.
			Set("/R1/PROG/TM1.O1", 100);
			Set("/R1/PROG/TM1.O2", 0);
			Set("TQM_TEMP.ID", 1);
			Press(0, true);
			Press(1, false);
			Assert.Equal("100", Offset1.StringValue);
			Assert.Equal("0", Offset2.StringValue);
		}

		[Fact]
		public void SavingSkipsAValueAlreadyWrittenUntilHidden()
		{
			int writes = 0;
			// Counts writes to O1. The second save changes only O2, so O1 is expected to be
			// written once. After hide and show, saving is expected to write O1 again.
			robot.KRLVariables["/R1/PROG/TM1.O1"].Changed += delegate { writes++; };
			Start();
			Set("TQM_TEMP.ID", 1);
			Press(0, true);
			plugIn.PressSoftKey(64);
			Press(1, true);
			plugIn.PressSoftKey(64);
			Assert.Equal(1, writes);
			plugIn.HidePlugIn();
			plugIn.Show(new object[0]);
			Press(1, true);
			plugIn.PressSoftKey(64);
			Assert.Equal(2, writes);
		}

		[Fact]
		public void FailingSaveSendsItsMessageAndUnfreezes()
		{
			Start();
			// No /R1/PROG/TM3 is declared, so saving with ID 3 is expected to fail with the
			// wrong-data-path message and to leave freeze mode.
			Set("TQM_TEMP.ID", 3);
			Press(0, true);
			Press(0, true);
			Assert.Equal("skTMFreeze", Bar);
			plugIn.PressSoftKey(64);
			Assert.Contains("Wrong data path", messages.ToString());
			Assert.Equal("skTM_Active", Bar);
		}

		[Fact]
		public void StepModeDropsTheEditAndDisablesKeysUntilAnotherMode()
		{
			Start();
			Set("TQM_TEMP.ID", 1);
			Press(0, true);
			Interpreter.SetProgramMode(ProModes.step);
			Assert.Equal("skTM_Active", Bar);
			// Step mode is expected to discard the edit and disable the keys until go mode. O1
			// keeps its declared value of 10.
			Assert.Equal("N. A.", plugIn.thisPlugInDisplay.ParamKeyBar[0].Value);
			Press(0, true);
			Assert.Equal("skTM_Active", Bar);
			Interpreter.SetProgramMode(ProModes.go);
			Assert.True(plugIn.thisPlugInDisplay.ParamKeyBar[0].Enabled);
			Assert.Equal(10, Get("/R1/PROG/TM1.O1"));
		}

		[Fact]
		public void RunningOrHidingDropsTheEdit()
		{
			Start();
			Set("TQM_TEMP.ID", 1);
			Press(0, true);
			Interpreter.SetProgramState(ProStates.running);
			Assert.Equal("skTM_Active", Bar);
			Interpreter.SetProgramState(ProStates.stopped);
			Set("TQM_TEMP.ID", 1);
			Press(0, true);
			// Hiding during an edit is expected to discard it as well, with nothing written.
			plugIn.HidePlugIn();
			Assert.Equal("skTM_Active", Bar);
			Assert.Equal(10, Get("/R1/PROG/TM1.O1"));
		}

		[Fact]
		public void PointerColourNeedsTheSpsSwitchOnlyInY1()
		{
			Start();
			Set("bTQM_ACTIVE", true);
			Set("bTQM_CYC", true);
			// In the default Automatic mode these two flags are expected to be enough for Lime. In
			// Y1 the same set of bTQM_CYC raises a change again and is expected to give Red,
			// because the SPS switch is still off.
			Assert.Equal(Color.Lime, Pointer.ImageBackColor);
			robot.ModeOperation = OperationModes.Y1;
			Set("bTQM_CYC", true);
			Assert.Equal(Color.Red, Pointer.ImageBackColor);
		}

		[Fact]
		public void FactorImageFollowsTmfAndTheMotorArray()
		{
			Start();
			Set("TQM_TEMP.ID", 2);
			// TM2's TMF of 1.5 is expected to select image 1 and TM1's 0.8 image 0. After the
			// motor array is declared again with 1.2 in it, ID 1 is expected to select image 1.
			Assert.Equal(1, Pointer.ImageIndex);
			Set("TQM_TEMP.ID", 1);
			Assert.Equal(0, Pointer.ImageIndex);
			robot.KRLVariables.Declare("/R1/TM_BIB/rTQM_MOT[]", new ArrayValue { 0.5, 0.5, 0.5, 1.2, 0.5 });
			Set("TQM_TEMP.ID", 1);
			Assert.Equal(1, Pointer.ImageIndex);
		}
	}
}
