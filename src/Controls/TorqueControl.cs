/*
 * A user control that shows one value in a text box inside a docked group box, with a label for an
 * id, a label for a file name and a picture box that shows one of two images. TorqueOffset keeps
 * an integer and writes its text into the box, and ImageIndex chooses the picture box's image.
 * Both keep their own backing field. The other properties read and write the inner controls
 * directly.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelneVel.CollisionDetection.Controls
{
	/// <summary>
	/// A group box with a value; for the motion pointer also the TM id, the file name and the
	/// factor image.
	/// </summary>
	public class TorqueControl : UserControl
	{
		private readonly GroupBox groupBox = new GroupBox();
		private readonly TextBox textBox = new TextBox();
		private readonly Label labelTorqueMonId = new Label();
		private readonly Label labelFilename = new Label();
		private readonly PictureBox pictureBox = new PictureBox();
		// The two factor images (factor up to 1, above 1): blank placeholders.
		private readonly Image[] images = { new Bitmap(24, 24), new Bitmap(24, 24) };
		/// <summary>
		/// Backing for TorqueOffset; writing StringValue directly does not change it, so the two
		/// can differ.
		/// </summary>
		private int torqueOffset;
		private int imageIndex;

		public TorqueControl()
		{
			groupBox.Dock = DockStyle.Fill;
			textBox.SetBounds(8, 16, 60, 20);
			labelTorqueMonId.SetBounds(72, 18, 60, 16);
			labelFilename.SetBounds(8, 38, 140, 16);
			pictureBox.SetBounds(150, 16, 24, 24);
			// Matches imageIndex's default of 0, so ImageIndex and the shown image agree before
			// the first set.
			pictureBox.Image = images[0];
			groupBox.Controls.AddRange(new Control[] { textBox, labelTorqueMonId, labelFilename, pictureBox });
			Controls.Add(groupBox);
		}

		public string GroupBoxDescription { get { return groupBox.Text; } set { groupBox.Text = value; } }
		public string StringValue { get { return textBox.Text; } set { textBox.Text = value; } }
		public string TorqueMonId { get { return labelTorqueMonId.Text; } set { labelTorqueMonId.Text = value; } }
		public string StringFilename { get { return labelFilename.Text; } set { labelFilename.Text = value; } }
		public Color ImageBackColor { get { return pictureBox.BackColor; } set { pictureBox.BackColor = value; } }
		/// <summary>
		/// Hold bounds for the caller; nothing in this class checks TorqueOffset against them.
		/// </summary>
		public long Min { get; set; }
		public long Max { get; set; }
		public string StructElementName { get; set; }

		/// <summary>The offset; setting it shows the number.</summary>
		public int TorqueOffset
		{
			get { return torqueOffset; }
			set
			{
				torqueOffset = value;
				// Shown with the current culture's formatting, so 11 is shown as "11".
				StringValue = value.ToString();
			}
		}

		public int ImageIndex
		{
			get { return imageIndex; }
			set
			{
				imageIndex = value;
				// Only 0 and 1 select an image; any other index throws IndexOutOfRangeException.
				pictureBox.Image = images[value];
			}
		}

		/// <summary>
		/// Affects only the text box; the labels and the image stay as they are.
		/// </summary>
		public void DisableTextBox()
		{
			textBox.Enabled = false;
		}

		public void EnableTextBox()
		{
			textBox.Enabled = true;
		}
	}
}
