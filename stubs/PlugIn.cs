// Stand-in for the operator panel's plug-in framework: what the plug-in calls, plus the calls
// with which the host (the example, a test) loads, connects, shows and operates it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace BelneVel.KRCModel.Commands
{
	public class CommandItem
	{
		public delegate void CommandDelegate(object[] args);

		public CommandItem(short id, CommandDelegate command)
		{
			Id = id;
			Command = command;
		}

		public short Id { get; }
		public CommandDelegate Command { get; }
	}

	/// <summary>The commands of a plug-in by id.</summary>
	public class CommandMap : Dictionary<short, CommandItem>
	{
		public void AddRange(CommandItem[] items)
		{
			foreach (CommandItem item in items)
				Add(item.Id, item);
		}
	}
}

namespace BelneVel.PlugIn
{
	using BelneVel.KRCModel.Commands;

	public enum DispPlacement { orientationJPositionGrid }
	public enum DispMode { DISPLAYED }
	public enum CmdBarMode { Top }

	[AttributeUsage(AttributeTargets.Class)]
	public class PlugInPlacementAttribute : Attribute
	{
		// The stand-in shows every plug-in in one place, whatever its placement.
		public PlugInPlacementAttribute(DispPlacement placement)
		{
		}

		public DispMode DisplayMode { get; set; }
		public CmdBarMode CommandBarMode { get; set; }
	}

	public class IncrementEventArgs : EventArgs
	{
		public bool Plus { get; set; }
	}

	public delegate void IncrementEventHandler(object sender, IncrementEventArgs args);

	public class ParamKeyButton
	{
		public string Text { get; set; }
		public string Value { get; set; }
		public bool Enabled { get; set; } = true;
		public event IncrementEventHandler Increment;

		/// <summary>Host: the operator presses the key up or down; a disabled key raises nothing.</summary>
		public void Press(bool plus)
		{
			if (Enabled && Increment != null)
				Increment(this, new IncrementEventArgs { Plus = plus });
		}
	}

	public class SoftKeyBar
	{
		public string Name { get; set; }
	}

	public class PlugInDisplay
	{
		public ParamKeyButton[] ParamKeyBar { get; } = new ParamKeyButton[2];
		public SoftKeyBar SoftKeyBar { get; } = new SoftKeyBar();
	}

	public class PlugInBase : UserControl
	{
		public PlugInBase(DispMode displayMode, CmdBarMode commandBarMode)
		{
		}

		protected PlugInBase thisPlugIn { get { return this; } }
		public PlugInDisplay thisPlugInDisplay { get; } = new PlugInDisplay();
		public CommandMap Commands { get; private set; }
		protected object krcModel { get; private set; }
		public bool IsPlugInVisible { get; private set; }

		/// <summary>Host: creates a plug-in class from its placement attribute, as the panel loads it.</summary>
		public static PlugInBase Create(Type type)
		{
			PlugInPlacementAttribute placement = (PlugInPlacementAttribute)Attribute.GetCustomAttribute(type, typeof(PlugInPlacementAttribute));
			return (PlugInBase)Activator.CreateInstance(type, placement.DisplayMode, placement.CommandBarMode);
		}

		protected void SetCommandMap(CommandMap map)
		{
			Commands = map;
		}

		protected void SetSoftKeyBar(string name)
		{
			thisPlugInDisplay.SoftKeyBar.Name = name;
		}

		/// <summary>Host: connects the plug-in to a controller model.</summary>
		public void Connect(IServiceProvider model)
		{
			krcModel = model;
			OnConnection();
		}

		public void Disconnect()
		{
			OnDisconnection();
			krcModel = null;
		}

		/// <summary>Host: the operator's language changes.</summary>
		public void SetLanguage(string culture)
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
			OnNewLanguage();
		}

		/// <summary>Host: the operator presses the softkey mapped to this command id.</summary>
		public void PressSoftKey(short id)
		{
			Commands[id].Command(new object[0]);
		}

		/// <summary>Host: shows the plug-in.</summary>
		public virtual void Show(object[] parameter)
		{
			IsPlugInVisible = true;
			OnIsPlugInVisibleChanged();
		}

		/// <summary>Host: hides the plug-in.</summary>
		public void HidePlugIn()
		{
			IsPlugInVisible = false;
			OnIsPlugInVisibleChanged();
		}

		protected virtual void OnConnection() { }
		protected virtual void OnDisconnection() { }
		protected virtual void OnIsPlugInVisibleChanged() { }
		protected virtual void OnNewLanguage() { }
	}
}
