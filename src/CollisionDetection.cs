/*
 * Shows and edits the collision-detection (TQM) settings of the motion record at the program
 * pointer of interpreter 1: the point name and monitor id, the two offsets O1 and O2, and the
 * manual and SPS monitoring states. OnConnection fetches the robot and binds the KRL variable
 * handles, and OnIsPlugInVisibleChanged then subscribes to interpreter, mode and variable events,
 * so connection must come before the first show. Pressing a param key freezes the plug-in: its
 * shared freezePlugIn flag stops the event handlers from refreshing the display until the freeze
 * softkeys save or discard the edits. Saving writes O1 and O2 back through KRL.Variables, and
 * currentOffsets holds the values already written.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using BelneVel.KRCModel;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Robot.Variables;
using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRLDom;

using BelneVel.PlugIn;
using BelneVel.CollisionDetection.Controls;

namespace BelneVel.CollisionDetection
{
	/// <summary>
	/// Summary description for CollisionDetection
	/// </summary>
	[PlugInPlacement(DispPlacement.orientationJPositionGrid, DisplayMode = DispMode.DISPLAYED, CommandBarMode = CmdBarMode.Top),]
	public class CollisionDetection : PlugInBase
	{
		#region Variables


		/// <summary>
		/// Each value is cast to short and used as a command id in InitTMSoftKeys, which binds it
		/// to its handler.
		/// </summary>
		private enum Softkey
		{
			TQM_Not_Active	= 62,
			TQM_Active		= 63,
			TQM_FreezeSave	= 64,
			TQM_FreezeCancel= 65
		}

		/// <summary>
		/// Null until OnConnection gets it from the model's service provider; every method that
		/// touches the interpreters relies on it.
		/// </summary>
		private IRobot robot;

		#endregion


		#region Controls
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Shows the point name, the TM id and the file name of the current motion record, and its
		/// background colour shows the monitoring state.
		/// </summary>
		private TorqueControl stringMotionPointer;
		/// <summary>
		/// Editors for offsets O1 and O2, stepped through param keys 0 and 1 within Min..Max
		/// (0..100 as set in InitializeComponent).
		/// </summary>
		private TorqueControl longTqmOffset1;
		private TorqueControl longTqmOffset2;
		private StatusControl statusControl;
		#endregion


		#region Constructors

		public CollisionDetection(DispMode DispMode, CmdBarMode CommandBarMode)
			: base (DispMode, CommandBarMode)
		{
			InitializeComponent();
			// Runs in the constructor, before any robot connection, because it only binds command
			// ids to handlers and needs no KRL variables.
			InitTMSoftKeys();
		}
		/// <summary>
		/// initializes the necessary softkeys of the TQM
		/// </summary>
		private void InitTMSoftKeys()
		{
			// Aufräumen
			SetCommandMap(new CommandMap());
			// Maps each of the four Softkey ids to its handler in the command map that was set
			// just before.
			thisPlugIn.Commands.AddRange(
				new CommandItem[]{
									 new CommandItem((short) Softkey.TQM_Not_Active, 
									 new CommandItem.CommandDelegate(OnTQMNotActive)),
									 new CommandItem((short) Softkey.TQM_Active, 
									 new CommandItem.CommandDelegate(OnTQMActive)),
									 new CommandItem((short) Softkey.TQM_FreezeSave, 
									 new CommandItem.CommandDelegate(OnTQMFreezeSave)),
									 new CommandItem((short) Softkey.TQM_FreezeCancel, 
									 new CommandItem.CommandDelegate(OnTQMFreezeCancel))
								 }
				);
		}
		/// <summary>
		/// initializes the TQM variables
		/// </summary>
		private void InitTMVariables()
		{
			// Needs robot, so this is valid only after OnConnection has set it.
			KRL.Variables = robot.KRLVariables;
			// If the dynamic model option is missing, the manual status is forced off so
			// monitoring cannot stay switched on.
			if (!CheckDynamicModel())
				KRL.Variables["bTQM_KCPSTATUS"].RawValue = false;
		
			// These handles are cached here and subscribed to in OnIsPlugInVisibleChanged, so this
			// must run before the plug-in first becomes visible.
			tqmSpsActive   = KRL.Variables["sTQM_SPSACTIVE"];
			tqmTempID      = KRL.Variables["TQM_TEMP.ID"];
			
			tqmActive      = KRL.Variables["bTQM_ACTIVE"].ConvertToBoolean(false);
			tqmCycFlag     = KRL.Variables["bTQM_CYC"];
		}


		#region SoftkeyOn events
		/// <summary>
		/// Switches manual monitoring off: clears the KCP status variable, turns the manual state
		/// red, reports and logs it, then shows the bar that offers activation.
		/// </summary>
		public void OnTQMNotActive(object[] args)
		{
			tqmActive = false;			
			TqmKcpStatus.RawValue = false;
			statusControl.ManualState = Resource.GetString(ResourceKey.MonOff);
			statusControl.BackColorManualState = Color.Red;
			TqmMessageHelper.SendInfo(Messages.CollisionDetectionDeactivated);
			TqmMessageHelper.WriteLog(Logging.logCollisionDetectionDeactivated, "CollisionDetectionNotActive");

			SetSoftKeyBar("skTM_Active");
			SetPictureBox();
		}

		public void OnTQMActive(object[] args)
		{
			// Activation is refused with an info message when $ADAP_ACC is "#NONE", and no state
			// changes in that case.
			if (!CheckDynamicModel())
			{
				TqmMessageHelper.SendInfo(Messages.MissingOptionDynamicModel);
			}
			else
			{
				tqmActive = true;	   
				TqmKcpStatus.RawValue = true;
				statusControl.ManualState = Resource.GetString(ResourceKey.MonOn);
				statusControl.BackColorManualState = Color.Empty;
				TqmMessageHelper.SendInfo(Messages.CollisionDetectionActivated);
				TqmMessageHelper.WriteLog(Logging.logCollisionDetectionActivated, "CollisionDetectionActive");

				SetSoftKeyBar("skTM_NotActive");
				SetPictureBox();
			}
		}

		public void OnTQMFreezeSave(object[] args)
		{
			try
			{
				// If writing O1 throws, O2 is not attempted, and the catch below reports both as
				// not saved.
				SaveCollDetectValues("O1",longTqmOffset1.StringValue);
				SaveCollDetectValues("O2",longTqmOffset2.StringValue);
			}
			catch
			{
				TqmMessageHelper.SendInfo(Messages.WrongDataPathSavingOffsetsNotPossible);
			}
			// Runs whether or not saving succeeded, so a failed save still ends the freeze and
			// reloads the stored values.
			Unfreeze();
		}

		public void OnTQMFreezeCancel(object[] args)
		{
			Unfreeze();
		}

		/// <summary>
		///  unfreezing of the plug in
		/// </summary>
		public void Unfreeze()
		{
			// Ends a freeze: restores the softkey bar saved by FreezePlugIn, recolours, then
			// reloads the record at the pointer so unsaved edits are replaced by the stored O1 and
			// O2.
			freezePlugIn = false;
			SetSoftKeyBar(currentSoftkeyBar);
			SetPictureBox();

			currentTorqueId = tqmTempID.ConvertToInt32(false);	
			currentFileName = robot.Interpreters[1].ProIP.MoveLinePragma.FullName;
			// While the program runs the display is left as it is, since OnProgState1Changed
			// clears it in that state.
			if (currentProState != ProStates.running)
			{
				// Every "X" is removed from the point name, e.g. "XP5" becomes "P5".
				stringMotionPointer.StringValue = robot.Interpreters[1].ProIP.PointName.Replace("X","");
				stringMotionPointer.TorqueMonId	= "TM" + currentTorqueId.ToString();			
				stringMotionPointer.StringFilename = currentFileName;
				// A monitor id of 0 means the record has no torque monitoring, so the offsets show
				// "N. A.".
				if (currentTorqueId == 0)
					NotActive();
				else
				{	
					// For id 3 this gives currentFileName followed by "\TM3", the struct that
					// holds O1 and O2.
					string monPath =  currentFileName + "\\TM" + Convert.ToString(currentTorqueId);
					try
					{
						// If the variable is not a StructValue, monVal is null and the indexing
						// throws, which ends in NotActive.
						StructValue monVal = KRL.Variables[monPath].ADSValue as StructValue;
						ShowOffsetInPlugIn((int)monVal["O1"].Value, (int)monVal["O2"].Value);
					}
					catch (Exception) {NotActive();}
				}	
			} 
		}
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.stringMotionPointer = new TorqueControl();
			this.longTqmOffset1 = new TorqueControl();
			this.longTqmOffset2 = new TorqueControl();
			this.statusControl = new StatusControl();
			this.SuspendLayout();
			// 
			// stringMotionPointer
			//
			this.stringMotionPointer.ImageBackColor = System.Drawing.Color.Red;
			this.stringMotionPointer.Location = new System.Drawing.Point(10, 24);
			this.stringMotionPointer.Max = ((long)(100));
			this.stringMotionPointer.Min = ((long)(0));
			this.stringMotionPointer.Name = "stringMotionPointer";
			this.stringMotionPointer.Size = new System.Drawing.Size(190, 60);
			this.stringMotionPointer.StringValue = "";
			this.stringMotionPointer.StructElementName = "";
			this.stringMotionPointer.TabIndex = 20;
			// 
			// longTqmOffset1
			// 
			this.longTqmOffset1.ImageBackColor = System.Drawing.SystemColors.Control;
			this.longTqmOffset1.Location = new System.Drawing.Point(10, 88);
			this.longTqmOffset1.Max = ((long)(100));
			this.longTqmOffset1.Min = ((long)(0));
			this.longTqmOffset1.Name = "longTqmOffset1";
			this.longTqmOffset1.Size = new System.Drawing.Size(190, 60);
			this.longTqmOffset1.StringValue = "";
			this.longTqmOffset1.StructElementName = "O1";
			this.longTqmOffset1.TabIndex = 21;
			// 
			// longTqmOffset2
			// 
			this.longTqmOffset2.ImageBackColor = System.Drawing.SystemColors.Control;
			this.longTqmOffset2.Location = new System.Drawing.Point(10, 152);
			this.longTqmOffset2.Max = ((long)(100));
			this.longTqmOffset2.Min = ((long)(0));
			this.longTqmOffset2.Name = "longTqmOffset2";
			this.longTqmOffset2.Size = new System.Drawing.Size(190, 60);
			this.longTqmOffset2.StringValue = "";
			this.longTqmOffset2.StructElementName = "O2";
			this.longTqmOffset2.TabIndex = 22;
			// 
			// statusControl
			// 
			this.statusControl.Location = new System.Drawing.Point(10, 216);
			this.statusControl.ManualState = "";
			this.statusControl.Name = "statusControl";
			this.statusControl.Size = new System.Drawing.Size(190, 80);
			this.statusControl.SpsState = "";
			this.statusControl.StructElementName = "";
			this.statusControl.TabIndex = 23;
			//
			// CollisionDetection Form
			//
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.longTqmOffset2,
				this.longTqmOffset1,
				this.stringMotionPointer,
				this.statusControl
			});
			this.Name = "CollisionDetection";
			this.Size = new System.Drawing.Size(208, 336);
			this.Click += new EventHandler(this.OnChildClick);
			this.ResumeLayout(false);
		}
		#endregion


		#region Overrides
		/// <summary>
		/// Called when the plug in was connected to KR C
		/// </summary>
		protected override void OnConnection()
		{
			base.OnConnection();
			// The robot must be set before InitTMVariables, which reads robot.KRLVariables.
			robot = (IRobot)((IServiceProvider)this.krcModel).GetService(typeof(IRobot));  
			InitTMVariables();

			// ParamKeyBar initialize
			thisPlugInDisplay.ParamKeyBar[0] = new ParamKeyButton();
            // Param key 0 steps O1 and param key 1 steps O2, through OnIncParam0 and OnIncParam1.
            thisPlugInDisplay.ParamKeyBar[0].Increment += new IncrementEventHandler(OnIncParam0);
            thisPlugInDisplay.ParamKeyBar[0].Text = "O1";


			thisPlugInDisplay.ParamKeyBar[1] = new ParamKeyButton();
			thisPlugInDisplay.ParamKeyBar[1].Increment += new IncrementEventHandler(OnIncParam1);
			thisPlugInDisplay.ParamKeyBar[1].Text = "O2";
		}	

		/// <summary>
		/// Called when the plug in was disconnected from KR C
		/// </summary>
		protected override void OnDisconnection() 
		{
			base.OnDisconnection();
		}	
		
		/// <summary>
		/// Called when the plug in is becoming visible.
		/// </summary>
		/// <param name="parameter">
		/// Additional value which can be passed with the function StartPlugIn
		/// </param>
		public override void Show(object[] parameter)
		{
			base.Show (parameter);		
		}

		/// <summary>
		/// Called when the visibility of the plug in has changed.
		/// Registers or unregisters the event handlers.
		/// </summary>
		protected override void OnIsPlugInVisibleChanged()
		{
			base.OnIsPlugInVisibleChanged();
			// Handlers are attached only while visible and removed on hide; removing a new
			// delegate instance works because delegates compare equal by target and method.
			if (IsPlugInVisible)
			{
				robot.Interpreters[1].ProgramStateChanged += new ProgramStateChangedEventHandler(OnProgState1Changed);
				robot.Interpreters[1].ProgramModeChanged += new ProgramModeChangedEventHandler(OnProModeChanged);
				robot.ModeOperationChanged += new ModeOperationChangedEventHandler(OnModeOpChanged);
				robot.Interpreters[1].ProIPChanged += new ProIPChangedEventHandler(OnIPChanged);

				// Reloads the handle on every show, replacing what TqmKcpStatus cached earlier.
				tqmKcpStatus = KRL.Variables["bTQM_KCPSTATUS"];
				SetTMSoftKeyBar();

				tqmTempID.Changed += new EventHandler(OnTorqueMonIdChanged);
				tqmSpsActive.Changed += new EventHandler(OnSpsStateChanged);
				tqmCycFlag.Changed += new EventHandler(OnCycFlagChanged);
			}
			else
			{
				robot.Interpreters[1].ProgramStateChanged -= new ProgramStateChangedEventHandler(OnProgState1Changed);
				robot.Interpreters[1].ProgramModeChanged -= new ProgramModeChangedEventHandler(OnProModeChanged);
				robot.ModeOperationChanged -= new ModeOperationChangedEventHandler(OnModeOpChanged);
				robot.Interpreters[1].ProIPChanged -= new ProIPChangedEventHandler(OnIPChanged);

				// Hiding during a freeze drops it without saving, so edited offsets are lost and
				// the saved softkey bar comes back.
				if (freezePlugIn)	//unfreezing of the plug in
				{
					freezePlugIn = false;
					SetSoftKeyBar(currentSoftkeyBar);
				}

				tqmTempID.Changed -= new EventHandler(OnTorqueMonIdChanged);
				tqmSpsActive.Changed -= new EventHandler(OnSpsStateChanged);
				tqmCycFlag.Changed -= new EventHandler(OnCycFlagChanged);

				stringMotionPointer.StringFilename = "";
				stringMotionPointer.TorqueMonId	= "";
				stringMotionPointer.StringValue	= "";
				stringMotionPointer.ImageBackColor = Color.Red;
				// Emptying the cache means the next save writes both offsets even if they equal
				// what was written before.
				currentOffsets.Clear();
			}
		}
		#endregion


		#region Methods
		/// <summary>
		/// Incrementing of the TQM offset base (offset1)
		/// </summary>
		private void OnIncParam0(object sender, IncrementEventArgs args) 
		{    
			// With no monitor record (id 0) the param keys do nothing.
			if (currentTorqueId != 0)
			{
				// The first step on a field that holds a value freezes the plug-in, and later
				// steps keep it frozen.
				if ((!freezePlugIn) && (longTqmOffset1.StringValue != "N. A."))
					FreezePlugIn();

				if (args.Plus)
				{
					// Clamped to the control's range: at Max a plus press does nothing, and at Min
					// a minus press does nothing.
					if (longTqmOffset1.TorqueOffset < longTqmOffset1.Max)
						longTqmOffset1.TorqueOffset++;
				}
				else
				{ 
					if (longTqmOffset1.TorqueOffset > longTqmOffset1.Min)
						longTqmOffset1.TorqueOffset--;
				}
				// Keeps the param key label in step with the edited value.
				thisPlugInDisplay.ParamKeyBar[0].Value = longTqmOffset1.StringValue;
			}
		}

		/// <summary>
		/// Incrementing of the TQM collision offset (offset2)
		/// </summary>
		private void OnIncParam1(object sender, IncrementEventArgs args) 
		{    
			// Same rules as OnIncParam0, applied to O2 and param key 1.
			if (currentTorqueId != 0)
			{
				if ((!freezePlugIn) && (longTqmOffset2.StringValue != "N. A."))
					FreezePlugIn();

				if (args.Plus)
				{
					if (longTqmOffset2.TorqueOffset < longTqmOffset2.Max)
						longTqmOffset2.TorqueOffset++;
				}
				else
				{ 
					if (longTqmOffset2.TorqueOffset > longTqmOffset2.Min)
						longTqmOffset2.TorqueOffset--;
				}
				thisPlugInDisplay.ParamKeyBar[1].Value = longTqmOffset2.StringValue;
			}
		}


		/// <summary>
		/// Orange marks pending edits; the current bar name is remembered so Unfreeze can bring it
		/// back after save or cancel.
		/// </summary>
		private void FreezePlugIn()
		{
			freezePlugIn = true;
			stringMotionPointer.ImageBackColor = Color.Orange;
			currentSoftkeyBar = thisPlugInDisplay.SoftKeyBar.Name;
			SetSoftKeyBar("skTMFreeze");
		}


		private void SaveCollDetectValues(string offsetType, string offsetValue)
		{
			if (currentTorqueId != 0)
			{
				// For id 3 and type "O1" this gives currentFileName followed by "/TM3.O1".
				string monpath = currentFileName + "/TM" + Convert.ToString(currentTorqueId) + "." + offsetType;

				// Writes only if this path was never written, or if its last written value
				// differs; saving "20" twice in a row writes once.
				if (!currentOffsets.Contains(monpath) ||							// Wert für diesen Teaching-Satz wurde bisher noch nicht verändert
					(currentOffsets.Contains(monpath) && 
					((string)currentOffsets[monpath] != offsetValue)))				// Wert für diesen Teaching-Satz wurde bereits verändert, hat sich aber geändert
				{
					// If the write throws, the cache below is not updated and the exception goes
					// on to OnTQMFreezeSave.
					KRL.Variables[monpath].RawValue = offsetValue;
					currentOffsets[monpath] = offsetValue;
				}			
			}
		}
		#endregion


		#region Event Handling
		protected override void OnNewLanguage() 
		{
			base.OnNewLanguage ();
			Text = Resource.GetString(ResourceKey.CollisionDetection);
			statusControl.LabelSpsState = Resource.GetString(ResourceKey.SpsSwitch);
			statusControl.LabelManualState = Resource.GetString(ResourceKey.ManualSwitch);
			// Uses the lazy property, so it works even before the first show has loaded the
			// handle.
			if (TqmKcpStatus.ConvertToBoolean(false))
				statusControl.ManualState = Resource.GetString(ResourceKey.MonOn);
			else
				statusControl.ManualState = Resource.GetString(ResourceKey.MonOff);
			if (tqmSpsActive.ConvertToBoolean(false))
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOn);
			else
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOff);
			stringMotionPointer.GroupBoxDescription = Resource.GetString(ResourceKey.MotionPointer);
			longTqmOffset1.GroupBoxDescription  = Resource.GetString(ResourceKey.MomentOfATorque);
			longTqmOffset2.GroupBoxDescription  = Resource.GetString(ResourceKey.MomentOfAnImpact);
			statusControl.GroupBoxDescription = Resource.GetString(ResourceKey.StatusIndication);
		}

		private void OnChildClick(object sender, EventArgs e)
		{
			Focus();
		}

		/// <summary>
		/// Entering running or cancelled blanks the offsets and ends any freeze; the pointer fields
		/// are cleared after Unfreeze, so they stay empty even when Unfreeze has just refilled
		/// them.
		/// </summary>
		private void OnProgState1Changed(object sender, ProgramStateChangedEventArgs ea)
		{
			currentProState = ea.NewProState;
			if ( (currentProState == ProStates.running) || (currentProState == ProStates.cancelled) )
			{
				NotActive();
				if (freezePlugIn)	//unfreezing of the plug in
					Unfreeze();
				stringMotionPointer.StringValue	= "";
				stringMotionPointer.TorqueMonId	= "";
				stringMotionPointer.StringFilename = "";
			}
		}

		private void OnProModeChanged(object sender, ProgramModeChangedEventArgs ea)
		{
			ProModes newProMode = ea.NewProMode;

			// Step mode blocks offset editing: values show "N. A." and the param keys and text
			// boxes are disabled.
			if (newProMode == ProModes.step)
			{		
				currentProMode = newProMode;
				longTqmOffset1.StringValue  = "N. A.";
				longTqmOffset2.StringValue  = "N. A.";
				if (freezePlugIn)	//unfreezing of the plug in
					Unfreeze();

				stringMotionPointer.ImageBackColor = Color.Red;
				thisPlugInDisplay.ParamKeyBar[0].Value   = "N. A.";
				thisPlugInDisplay.ParamKeyBar[1].Value   = "N. A.";
				thisPlugInDisplay.ParamKeyBar[0].Enabled = false;
				thisPlugInDisplay.ParamKeyBar[1].Enabled = false;
				stringMotionPointer.DisableTextBox();
				longTqmOffset1.DisableTextBox();
				longTqmOffset2.DisableTextBox();
			}	
			else if (currentProMode == ProModes.step) // wechsel von step in andere Modi
			{
				currentProMode = newProMode;
				thisPlugInDisplay.ParamKeyBar[0].Enabled = true;
				thisPlugInDisplay.ParamKeyBar[1].Enabled = true;
				stringMotionPointer.EnableTextBox();
				longTqmOffset1.EnableTextBox();
				longTqmOffset2.EnableTextBox();
			}
		}

		private void OnModeOpChanged(object sender, ModeOperationChangedEventArgs ea)
		{
			currentOpMode = robot.ModeOperation;

			if (tqmSpsActive.ConvertToBoolean(false))
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOn);
			else
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOff);

			// In mode Y1 the SPS state box is enabled and turns red when the SPS switch is off; in
			// other modes it is disabled and uncoloured.
			if (currentOpMode == OperationModes.Y1)
			{
				statusControl.EnableTextBoxSpsState();

				if (statusControl.SpsState == Resource.GetString(ResourceKey.MonOff))
					statusControl.BackColorSpsState = Color.Red;
				else
					statusControl.BackColorSpsState = Color.Empty;
			}
			else
			{
				statusControl.DisableTextBoxSpsState();
				statusControl.BackColorSpsState = Color.Empty;
			}
		}

		/// <summary>
		/// While not frozen, keeps the file name in step with the pointer; the point name is
		/// refreshed here only when there is no monitor record, and any failure is ignored.
		/// </summary>
		private void OnIPChanged(object sender, ProIPChangedEventArgs ea)
		{
			if (!freezePlugIn)
			{
				try
				{
					currentFileName = robot.Interpreters[1].ProIP.MoveLinePragma.FullName;	
					stringMotionPointer.StringFilename = currentFileName;
					if (currentTorqueId == 0)
					{
						stringMotionPointer.StringValue	= robot.Interpreters[1].ProIP.PointName.Replace("X","");
						NotActive();
					}
				}
				catch (BelneVel.KRCModel.KRCException) {;}
				catch (Exception) {;}
			}
		}

		private void OnSpsStateChanged(object sender, EventArgs ea)
		{
			// The SPS state affects colour and the picture only in mode Y1; otherwise just the
			// text is updated.
			if (currentOpMode == OperationModes.Y1)
			{
				if (tqmSpsActive.ConvertToBoolean(false))
				{
					statusControl.SpsState = Resource.GetString(ResourceKey.MonOn);
					statusControl.BackColorSpsState = Color.Empty;
				}
				else
				{
					statusControl.SpsState = Resource.GetString(ResourceKey.MonOff);
					statusControl.BackColorSpsState = Color.Red;
				}
				SetPictureBox();
			}
			else if (tqmSpsActive.ConvertToBoolean(false))
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOn);
			else
				statusControl.SpsState = Resource.GetString(ResourceKey.MonOff);
		}

		private void OnCycFlagChanged(object sender, EventArgs ea)
		{
			if (!freezePlugIn)
				SetPictureBox();
		}

		/// <summary>
		/// Main refresh path: a new monitor id reloads the pointer fields, both offsets and the
		/// factor image, and any failure falls back to NotActive.
		/// </summary>
		private void OnTorqueMonIdChanged(object sender, EventArgs ea)
		{
			if (!freezePlugIn)
			{
				try
				{
					currentTorqueId = tqmTempID.ConvertToInt32(false);
					currentFileName = robot.Interpreters[1].ProIP.MoveLinePragma.FullName;
					if (currentProState != ProStates.running)
					{
						if ((currentProState != ProStates.running) || (currentProState != ProStates.cancelled))
							stringMotionPointer.TorqueMonId = "TM" + currentTorqueId.ToString();
						stringMotionPointer.StringValue = robot.Interpreters[1].ProIP.PointName.Replace("X","");
						stringMotionPointer.StringFilename = currentFileName;
						if (currentTorqueId == 0)
							NotActive();
						else
						{
							string monPath =  currentFileName + "\\TM" + Convert.ToString(currentTorqueId);
							// The struct is read as int O1 and O2 and double TMF; a missing or
							// mistyped element throws into the catch below.
							StructValue monVal = KRL.Variables[monPath].ADSValue as StructValue;
							ShowOffsetInPlugIn((int)monVal["O1"].Value, (int)monVal["O2"].Value);
							SetFactorImage((double)monVal["TMF"].Value);
						}
					}
					else
						NotActive();
				}
				catch (BelneVel.KRCModel.KRCException) {NotActive();}
				catch (Exception) {NotActive();}
			}
		}

		/// <summary>
		/// Image 1 is shown when tmf is above 1, or when any of the first five entries of rTQM_MOT
		/// is above 1, e.g. tmf 0.8 and entries {1.0, 0.9, 1.2, ...} stop at entry 2.
		/// </summary>
		private void SetFactorImage(double tmf)
		{
			if (tmf > 1)
				stringMotionPointer.ImageIndex = 1;
			else
			{
				ArrayValue curVal = KRL.Variables["/R1/TM_BIB/rTQM_MOT[]"].ADSValue as ArrayValue;	
				// The array is scanned only when it differs from cachedMotorFactors. Otherwise the
				// image falls back to 0.
				if (cachedMotorFactors != curVal)
				{
					// Arraydaten wurden geändert, wird aktualisiert:
					cachedMotorFactors = curVal;
					for (int i= 0; i < 5; i++)
					{	
						// The parse uses the current culture; if it throws, the cache is already
						// updated, and the exception goes up to the caller.
						if (Double.Parse(curVal[i].Value.ToString()) > 1) 
						{
							stringMotionPointer.ImageIndex = 1;
							return;
						}
					}
				}
				stringMotionPointer.ImageIndex = 0;
			}
		}

		/// <summary>
		/// Pushes stored offsets into both editors and param key labels; it does not freeze and
		/// does not mark values for saving.
		/// </summary>
		private void ShowOffsetInPlugIn(int offsetvar1, int offsetvar2)
		{
			longTqmOffset1.TorqueOffset = offsetvar1;
			longTqmOffset2.TorqueOffset = offsetvar2;
			
			thisPlugInDisplay.ParamKeyBar[0].Value = Convert.ToString(offsetvar1);
			thisPlugInDisplay.ParamKeyBar[1].Value = Convert.ToString(offsetvar2);
		}

		/// <summary>
		/// Shows the state with no monitor record; currentTorqueId is left unchanged.
		/// </summary>
		private void NotActive()
		{
			longTqmOffset1.StringValue   = "N. A.";
			longTqmOffset2.StringValue   = "N. A.";
			stringMotionPointer.ImageIndex = 0;
			stringMotionPointer.ImageBackColor = Color.Red;
			thisPlugInDisplay.ParamKeyBar[0].Value = "N. A.";
			thisPlugInDisplay.ParamKeyBar[1].Value = "N. A.";
		}

		private bool CheckDynamicModel()
		{
			// Only the value "#NONE" counts as a missing dynamic model, and every other value
			// passes.
			if (KRL.Variables["$ADAP_ACC"].ConvertToString(false) == "#NONE")
				return false;
			else
				return true;
		}

		private void SetTMSoftKeyBar()
		{
			// The bar offers the opposite of the current manual status, and the manual state turns
			// red while monitoring is off.
			if(TqmKcpStatus.ConvertToBoolean(false))
			{
				SetSoftKeyBar("skTM_NotActive");
				statusControl.BackColorManualState = Color.Empty;
			}
			else
			{
				SetSoftKeyBar("skTM_Active");
				statusControl.BackColorManualState = Color.Red;
			}
		}
		
		/// <summary>
		/// sets the correct wiew depending on the operation mode
		/// </summary>
		private void SetPictureBox()
		{
			// bTQM_ACTIVE is re-read each call, since the cached tqmActive may be out of date.
			tqmActive = KRL.Variables["bTQM_ACTIVE"].ConvertToBoolean(false);	
			// Lime needs monitoring active and the cycle flag set, and in mode Y1 also the SPS
			// switch; e.g. Y1 with SPS off gives red.
			if (currentOpMode == OperationModes.Y1)
			{
				if (tqmActive && tqmCycFlag.ConvertToBoolean(false) && tqmSpsActive.ConvertToBoolean(false))
					stringMotionPointer.ImageBackColor = Color.Lime;
				else
					stringMotionPointer.ImageBackColor = Color.Red;		
			}
			else if (tqmActive && tqmCycFlag.ConvertToBoolean(false))
				stringMotionPointer.ImageBackColor = Color.Lime;
			else
				stringMotionPointer.ImageBackColor = Color.Red;
		}

	

		private MessageHelper messageHelper;

		internal MessageHelper TqmMessageHelper
		{
			get
			{
				// Created on first use and then reused for all messages and log entries.
				if (messageHelper == null)
					messageHelper = new MessageHelper("TQM", "TQM");
				return messageHelper;
			}
		}

		private VariableInfo tqmKcpStatus;
		internal VariableInfo TqmKcpStatus
		{
			get
			{
				if (tqmKcpStatus == null)
				{
					// Lazily fetched from KRL.Variables, which must already be bound by
					// InitTMVariables.
					tqmKcpStatus = KRL.Variables["bTQM_KCPSTATUS"];
				}
				return tqmKcpStatus;
			}
		}

		private bool tqmActive;
		private VariableInfo tqmTempID;
		private VariableInfo tqmSpsActive;
		private VariableInfo tqmCycFlag;					//collision detection flag.
														//TRUE /FALSE: monitoring requested / not requested in the current cycle


		#region Members
		private bool freezePlugIn;
		/// <summary>
		/// Set by FreezePlugIn and restored by Unfreeze; null until the first freeze.
		/// </summary>
		private string currentSoftkeyBar;
		/// <summary>
		/// Defaults to the first enum value until the first program state event.
		/// </summary>
		private ProStates currentProState;
		private ProModes currentProMode;
		private OperationModes currentOpMode;
		private ArrayValue cachedMotorFactors;
		/// <summary>
		/// Keys are offset variable paths and values are the strings last written there; emptied on
		/// hide.
		/// </summary>
		private Hashtable currentOffsets  = new Hashtable();
		private string currentFileName;
		/// <summary>
		/// 0 means the current motion record has no torque monitoring, and the param keys and
		/// saving do nothing then.
		/// </summary>
		private int    currentTorqueId;
		#endregion
		#endregion
	}
}
