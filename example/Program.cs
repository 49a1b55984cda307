// The example host: it does the operator panel's part for the plug-in, with the controller
// stand-in from stubs/, and reads the operator's and the controller's actions from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using BelneVel.CollisionDetection.Controls;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRCModel.Robot.Variables;
using BelneVel.KRLDom;
using BelneVel.PlugIn;

namespace BelneVel.Example
{
	public static class Program
	{
		/// <summary>
		/// Printed for an unknown verb, a param direction other than + or -, or any exception that
		/// is not a KRCException, such as a missing argument or a number that does not parse.
		/// </summary>
		private const string Usage = "usage: softkey ID | param 0|1 +|- | var NAME VALUE | ip POINT FILE | state NAME | mode NAME | opmode NAME | lang en|de | hide | show | quit";

		/// <summary>The controller's starting state.</summary>
		public static StandInRobot CreateRobot()
		{
			StandInRobot robot = new StandInRobot();
			// A set through RawValue converts to the type declared here. For example, "var
			// TQM_TEMP.ID 1" turns the string "1" into an int, and "var bTQM_ACTIVE true" turns
			// "true" into a bool.
			VariableCollection variables = robot.KRLVariables;
			variables.Declare("bTQM_KCPSTATUS", false);
			variables.Declare("sTQM_SPSACTIVE", false);
			variables.Declare("bTQM_ACTIVE", false);
			variables.Declare("bTQM_CYC", false);
			variables.Declare("TQM_TEMP", new StructValue { { "ID", 0 } });
			variables.Declare("$ADAP_ACC", "#ON");
			variables.Declare("/R1/TM_BIB/rTQM_MOT[]", new ArrayValue { 0.5, 0.8, 1.0, 0.7, 0.9 });
			variables.Declare("/R1/PROG/TM1", new StructValue { { "O1", 10 }, { "O2", 20 }, { "TMF", 0.8 } });
			variables.Declare("/R1/PROG/TM2", new StructValue { { "O1", 30 }, { "O2", 40 }, { "TMF", 1.5 } });
			// No plug-in is subscribed yet, so this raises nothing and only sets the position that
			// the plug-in finds once it connects.
			robot.Interpreters[1].SetIP("XP1", "/R1/PROG");
			return robot;
		}

		/// <summary>Loads the plug-in as the panel does, connects it, sets the language and shows it.</summary>
		public static PlugInBase Start(StandInRobot robot)
		{
			// Create reads the class's PlugInPlacementAttribute and passes its display and command
			// bar modes to the constructor.
			PlugInBase plugIn = PlugInBase.Create(typeof(CollisionDetection.CollisionDetection));
			plugIn.Connect(robot);
			// SetLanguage sets the UI culture of the calling thread. Main calls Start on the
			// thread that later runs the window, so texts stay in this language.
			plugIn.SetLanguage("en");
			plugIn.Show(new object[0]);
			return plugIn;
		}

		[STAThread]
		public static void Main()
		{
			// The plug-in's info and log lines, written through Trace, appear on the console.
			Trace.Listeners.Add(new ConsoleTraceListener());
			StandInRobot robot = CreateRobot();
			PlugInBase plugIn = Start(robot);
			Form window = new Form { ClientSize = plugIn.Size, Text = plugIn.Text };
			window.Controls.Add(plugIn);
			// Commands are read on their own thread and carried out on the window's thread, which
			// keeps the operator's language.
			BlockingCollection<string> lines = new BlockingCollection<string>();
			// Stops at end of input or at "quit". CompleteAdding then lets the timer close the
			// window. Because it is a background thread, a pending ReadLine does not keep the
			// process alive.
			Thread reader = new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
					lines.Add(line.Trim());
				lines.CompleteAdding();
			}) { IsBackground = true };
			// A Windows Forms timer raises Tick on the window's thread, so every command reaches
			// the plug-in from that thread, checked every 50 ms.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
			timer.Tick += delegate
			{
				string line;
				while (lines.TryTake(out line))
					Execute(robot, plugIn, line);
				// IsCompleted becomes true only after CompleteAdding has been called and the queue
				// is empty, so every line read before "quit" is carried out first.
				if (lines.IsCompleted)
					window.Close();
			};
			// The first Print shows the starting state before the reader and the timer can run any
			// command.
			window.Shown += delegate { Print(plugIn); reader.Start(); timer.Start(); };
			Application.Run(window);
			// Runs after the window has closed: the plug-in is hidden first and then disconnected.
			plugIn.HidePlugIn();
			plugIn.Disconnect();
		}

		private static void Execute(StandInRobot robot, PlugInBase plugIn, string line)
		{
			try
			{
				// Splitting into at most three parts keeps spaces inside a var VALUE. For example,
				// "param 0 +" becomes {"param", "0", "+"}.
				if (!Run(robot, plugIn, line.Split(new[] { ' ' }, 3)))
					Console.WriteLine(Usage);
			}
			catch (Exception e)
			{
				// A KRCException, such as an unknown variable path, prints its message. The state
				// is printed either way.
				Console.WriteLine(e is KRCException ? "error: " + e.Message : Usage);
			}
			Print(plugIn);
		}

		private static bool Run(StandInRobot robot, PlugInBase plugIn, string[] command)
		{
			ProgramInterpreter interpreter = robot.Interpreters[1];
			switch (command[0])
			{
				case "softkey": plugIn.PressSoftKey(short.Parse(command[1])); break;
				case "param":
					if (command[2] != "+" && command[2] != "-")
						return false;
					// Only indexes 0 and 1 exist; a disabled key ignores the press.
					plugIn.thisPlugInDisplay.ParamKeyBar[int.Parse(command[1])].Press(command[2] == "+");
					break;
				// Goes through RawValue, which converts the text to the held type and raises
				// Changed.
				case "var": robot.KRLVariables[command[1]].RawValue = command[2]; break;
				case "ip": interpreter.SetIP(command[1], command[2]); break;
				// Enum.Parse here matches case, so the name must be written like "running".
				case "state": interpreter.SetProgramState((ProStates)Enum.Parse(typeof(ProStates), command[1])); break;
				case "mode": interpreter.SetProgramMode((ProModes)Enum.Parse(typeof(ProModes), command[1])); break;
				case "opmode": robot.ModeOperation = (OperationModes)Enum.Parse(typeof(OperationModes), command[1]); break;
				case "lang": plugIn.SetLanguage(command[1]); break;
				case "hide": plugIn.HidePlugIn(); break;
				case "show": plugIn.Show(new object[0]); break;
				default: return false;
			}
			return true;
		}

		/// <summary>Prints what the plug-in shows.</summary>
		private static void Print(PlugInBase plugIn)
		{
			PlugInDisplay display = plugIn.thisPlugInDisplay;
			Console.WriteLine("softkey bar: " + display.SoftKeyBar.Name);
			foreach (ParamKeyButton key in display.ParamKeyBar)
				Console.WriteLine("param key {0}: {1} ({2})", key.Text, key.Value, key.Enabled ? "enabled" : "disabled");
			// The plug-in's child controls are found by their names.
			TorqueControl pointer = (TorqueControl)plugIn.Controls["stringMotionPointer"];
			Console.WriteLine("{0}: point {1}, {2}, file {3}, colour {4}, image {5}", pointer.GroupBoxDescription,
				pointer.StringValue, pointer.TorqueMonId, pointer.StringFilename, pointer.ImageBackColor.Name, pointer.ImageIndex);
			foreach (string name in new[] { "longTqmOffset1", "longTqmOffset2" })
			{
				TorqueControl offset = (TorqueControl)plugIn.Controls[name];
				Console.WriteLine("{0}: {1}", offset.GroupBoxDescription, offset.StringValue);
			}
			StatusControl status = (StatusControl)plugIn.Controls["statusControl"];
			Console.WriteLine("{0}: {1} {2} ({3}), {4} {5} ({6})", status.GroupBoxDescription, status.LabelManualState, status.ManualState,
				status.BackColorManualState.Name, status.LabelSpsState, status.SpsState, status.BackColorSpsState.Name);
		}
	}
}
