/*
 * A user control that shows two labelled rows, a manual state and an SPS state, inside a docked
 * group box. Each property reads or writes its inner control directly and keeps no copy, so a read
 * always returns what is on screen. Only the SPS text box is switched between enabled and
 * disabled; the manual text box stays enabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelneVel.CollisionDetection.Controls
{
	/// <summary>
	/// A group box with the manual and the SPS switch state, each with its label.
	/// </summary>
	public class StatusControl : UserControl
	{
		private readonly GroupBox groupBox = new GroupBox();
		private readonly Label labelManualState = new Label();
		private readonly Label labelSpsState = new Label();
		private readonly TextBox textBoxManualState = new TextBox();
		private readonly TextBox textBoxSpsState = new TextBox();

		/// <summary>
		/// Lays out two rows, each with a label at x 8 and a 70-wide text box at x 110, at y 20 and
		/// y 46; the SPS box starts disabled until EnableTextBoxSpsState is called.
		/// </summary>
		public StatusControl()
		{
			groupBox.Dock = DockStyle.Fill;
			labelManualState.SetBounds(8, 20, 100, 16);
			textBoxManualState.SetBounds(110, 18, 70, 20);
			labelSpsState.SetBounds(8, 46, 100, 16);
			textBoxSpsState.SetBounds(110, 44, 70, 20);
			textBoxSpsState.Enabled = false;
			groupBox.Controls.AddRange(new Control[] { labelManualState, textBoxManualState, labelSpsState, textBoxSpsState });
			Controls.Add(groupBox);
		}

		public string GroupBoxDescription { get { return groupBox.Text; } set { groupBox.Text = value; } }
		public string LabelManualState { get { return labelManualState.Text; } set { labelManualState.Text = value; } }
		public string LabelSpsState { get { return labelSpsState.Text; } set { labelSpsState.Text = value; } }
		public string ManualState { get { return textBoxManualState.Text; } set { textBoxManualState.Text = value; } }
		public string SpsState { get { return textBoxSpsState.Text; } set { textBoxSpsState.Text = value; } }
		public Color BackColorManualState { get { return textBoxManualState.BackColor; } set { textBoxManualState.BackColor = value; } }
		public Color BackColorSpsState { get { return textBoxSpsState.BackColor; } set { textBoxSpsState.BackColor = value; } }
		/// <summary>
		/// Plain auto-property; nothing in this class reads it.
		/// </summary>
		public string StructElementName { get; set; }

		/// <summary>
		/// Changes only whether the SPS box can be edited; its text and background colour stay as
		/// they were.
		/// </summary>
		public void EnableTextBoxSpsState()
		{
			textBoxSpsState.Enabled = true;
		}

		public void DisableTextBoxSpsState()
		{
			textBoxSpsState.Enabled = false;
		}
	}
}
