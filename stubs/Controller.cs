// Stand-in for the robot controller: its variables, its robot interpreter and its operation
// mode, held in memory. The host (the example, a test) declares variables and drives the events.
using System;
using System.Collections.Generic;
using System.Globalization;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRCModel.Robot.Variables;

namespace BelneVel.KRCModel
{
	public class KRCException : Exception
	{
		public KRCException(string message) : base(message) { }
	}

	public static class KRL
	{
		public static VariableCollection Variables { get; set; }
	}
}

namespace BelneVel.KRLDom
{
	/// <summary>A structure's members by name.</summary>
	public class StructValue : Dictionary<string, VariableInfo>
	{
		public void Add(string name, object value)
		{
			base.Add(name, new VariableInfo(value));
		}
	}

	public class ArrayValue : List<VariableInfo>
	{
		public void Add(object value)
		{
			base.Add(new VariableInfo(value));
		}
	}
}

namespace BelneVel.KRCModel.Robot.Variables
{
	using BelneVel.KRLDom;

	public class VariableInfo
	{
		private object value;

		public VariableInfo(object value)
		{
			this.value = value;
		}

		public event EventHandler Changed;

		public object Value { get { return value; } }

		/// <summary>Each read of an array is a fresh copy, as a read from the controller is.</summary>
		public object ADSValue
		{
			get
			{
				ArrayValue array = value as ArrayValue;
				if (array == null)
					return value;
				ArrayValue copy = new ArrayValue();
				copy.AddRange(array);
				return copy;
			}
		}

		/// <summary>A set converts the value (such as the string "12") to the type held.</summary>
		public object RawValue
		{
			get { return value; }
			set
			{
				this.value = Convert.ChangeType(value, this.value.GetType(), CultureInfo.InvariantCulture);
				if (Changed != null)
					Changed(this, EventArgs.Empty);
			}
		}

		// The stand-in always holds the current value, so a forced read changes nothing.
		public bool ConvertToBoolean(bool forceRead) { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
		public int ConvertToInt32(bool forceRead) { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
		public string ConvertToString(bool forceRead) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
	}

	/// <summary>
	/// The controller's variables by path: "NAME", "NAME.MEMBER", "/R1/FILE/TM1" (or with '\').
	/// </summary>
	public class VariableCollection
	{
		private readonly Dictionary<string, VariableInfo> variables = new Dictionary<string, VariableInfo>();

		/// <summary>Host: declares a variable with its value (a StructValue or ArrayValue for aggregates).</summary>
		public void Declare(string path, object value)
		{
			variables[path.Replace('\\', '/')] = new VariableInfo(value);
		}

		public VariableInfo this[string path]
		{
			get
			{
				path = path.Replace('\\', '/');
				VariableInfo variable;
				if (variables.TryGetValue(path, out variable))
					return variable;
				int dot = path.LastIndexOf('.');
				StructValue structure = dot < 0 || !variables.TryGetValue(path.Substring(0, dot), out variable) ? null : variable.Value as StructValue;
				if (structure != null && structure.TryGetValue(path.Substring(dot + 1), out variable))
					return variable;
				throw new KRCException("Unknown variable " + path);
			}
		}
	}
}

namespace BelneVel.KRCModel.Robot.Interpreter
{
	public enum ProStates { free, selected, stopped, running, cancelled }
	public enum ProModes { go, motion, step }

	public class ProgramStateChangedEventArgs : EventArgs
	{
		public ProStates NewProState { get; set; }
	}

	public class ProgramModeChangedEventArgs : EventArgs
	{
		public ProModes NewProMode { get; set; }
	}

	public class ProIPChangedEventArgs : EventArgs { }

	public delegate void ProgramStateChangedEventHandler(object sender, ProgramStateChangedEventArgs ea);
	public delegate void ProgramModeChangedEventHandler(object sender, ProgramModeChangedEventArgs ea);
	public delegate void ProIPChangedEventHandler(object sender, ProIPChangedEventArgs ea);

	public class MoveLinePragma
	{
		public string FullName { get; set; }
	}

	/// <summary>The interpreter's position: the motion point and the file it stands in.</summary>
	public class ProgramPosition
	{
		public string PointName { get; set; }
		public MoveLinePragma MoveLinePragma { get; } = new MoveLinePragma();
	}

	public class ProgramInterpreter
	{
		public ProgramPosition ProIP { get; } = new ProgramPosition();
		public event ProgramStateChangedEventHandler ProgramStateChanged;
		public event ProgramModeChangedEventHandler ProgramModeChanged;
		public event ProIPChangedEventHandler ProIPChanged;

		/// <summary>Host: the program state changes.</summary>
		public void SetProgramState(ProStates state)
		{
			if (ProgramStateChanged != null)
				ProgramStateChanged(this, new ProgramStateChangedEventArgs { NewProState = state });
		}

		/// <summary>Host: the program mode changes.</summary>
		public void SetProgramMode(ProModes mode)
		{
			if (ProgramModeChanged != null)
				ProgramModeChanged(this, new ProgramModeChangedEventArgs { NewProMode = mode });
		}

		/// <summary>Host: the interpreter reaches a motion point.</summary>
		public void SetIP(string pointName, string fileName)
		{
			ProIP.PointName = pointName;
			ProIP.MoveLinePragma.FullName = fileName;
			if (ProIPChanged != null)
				ProIPChanged(this, new ProIPChangedEventArgs());
		}
	}
}

namespace BelneVel.KRCModel.Robot
{
	using BelneVel.KRCModel.Robot.Interpreter;

	public enum OperationModes { Automatic, Y1, Y2, External }

	public class ModeOperationChangedEventArgs : EventArgs { }

	public delegate void ModeOperationChangedEventHandler(object sender, ModeOperationChangedEventArgs ea);

	public interface IRobot
	{
		VariableCollection KRLVariables { get; }
		ProgramInterpreter[] Interpreters { get; }
		OperationModes ModeOperation { get; }
		event ModeOperationChangedEventHandler ModeOperationChanged;
	}

	/// <summary>The controller model handed to the plug-in: it serves the robot.</summary>
	public class StandInRobot : IRobot, IServiceProvider
	{
		private OperationModes modeOperation;

		public VariableCollection KRLVariables { get; } = new VariableCollection();
		/// <summary>0 the submit interpreter, 1 the robot interpreter.</summary>
		public ProgramInterpreter[] Interpreters { get; } = { new ProgramInterpreter(), new ProgramInterpreter() };
		public event ModeOperationChangedEventHandler ModeOperationChanged;

		/// <summary>The host's set changes the mode and raises ModeOperationChanged.</summary>
		public OperationModes ModeOperation
		{
			get { return modeOperation; }
			set
			{
				modeOperation = value;
				if (ModeOperationChanged != null)
					ModeOperationChanged(this, new ModeOperationChangedEventArgs());
			}
		}

		public object GetService(Type serviceType)
		{
			return serviceType == typeof(IRobot) ? this : null;
		}
	}
}
