/*
 * Shows tax documents in a list above a WizzardCtrl, in one of two modes chosen by whether a
 * JPKSupport was passed: JPK mode shows the single support object, e-Deklaracje mode shows every
 * usable JupiterFeeder of the given settlements. CreateList fills the rows and subscribes to each
 * shown object's ActionEvent, so later actions rebuild that row through jf_Action or jpk_Action.
 * In e-Deklaracje mode, selecting rows hands the selected feeders to WizzardCtrl1.Feeders. The
 * "all" checkbox and the list selection drive each other, with the checkChanging flag breaking the
 * loop between them.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Paka
{
	public class Wizzard : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblOkres;
		private System.Windows.Forms.Label lblDeklaracja;
		//
		// Required designer variable.
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Panel pnlHeader;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label lblPodatnik;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private Paka.WizzardCtrl WizzardCtrl1;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.ColumnHeader columnHeader7;
		private System.Windows.Forms.Panel panelMulti;
		private CheckBox checkBoxAll;
		private System.Windows.Forms.ColumnHeader columnHeader8;
		IRozliczenie[] rozliczenia;
		JPKSupport support;
		/// <summary>
		/// True only while checkBoxAll_CheckedChanged changes Selected on every row, so the
		/// selection and check handlers skip the per-row events it causes.
		/// </summary>
		bool checkChanging=false;
		public Wizzard(JPKSupport support,string schema_path)
		{
			InitializeComponent();
			this.support=support;
			// support must be assigned before this call, because CustomizeWizzard picks the title
			// and header wording by testing support for null.
			CustomizeWizzard();

			support.JPK_schema_path=schema_path;
			lblPodatnik.Text=support.nazwa_pelna;
			lblOkres.Text=support.data_od_do;
			lblDeklaracja.Text=support.kod_formularza;
			CreateList();
			WizzardCtrl1.Support=support;
			Icon=IAppType.GetAppType().GetIcon();
		}


		public Wizzard(IRozliczenie rozl)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			CustomizeWizzard();
			rozliczenia=new IRozliczenie[1];
			rozliczenia[0]=rozl;
			lblPodatnik.Text=rozl.person;
			lblOkres.Text=rozl.dates;
			lblDeklaracja.Text=rozl.name;
			CreateList();
			// Clears the control's feeders after the list is built, so it holds none until a
			// selection assigns them.
			WizzardCtrl1.Feeders=null;
			Icon=IAppType.GetAppType().GetIcon();
		}

		/// <summary>
		/// Each header label keeps a value only if every settlement shares it, otherwise it is
		/// blank; for two settlements with the same person but different dates, the person is shown
		/// and the period label is empty. The array must hold at least one element.
		/// </summary>
		public Wizzard(IRozliczenie[] rozlTab)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			CustomizeWizzard();
			rozliczenia=rozlTab;
			string pod=rozliczenia[0].person;
			string data=rozliczenia[0].dates;
			string deklName=rozliczenia[0].name;
			foreach(IRozliczenie rozl in rozliczenia)
			{
				if(pod!=rozl.person)
				{
					pod="";
				}
				if(data!=rozl.dates)
				{
					data="";
				}
				if(deklName!=rozl.name)
				{
					deklName="";
				}
			}
			
			lblPodatnik.Text=pod;
			lblOkres.Text=data;
			lblDeklaracja.Text=deklName;
			CreateList();
			WizzardCtrl1.Feeders=null;
			Icon=IAppType.GetAppType().GetIcon();
		}

		void CustomizeWizzard()
		{
			if(support!=null)
			{
				Text="Pliki JPK";
				label2.Text="Plik:";
			}
			else
			{
				Text="e-Deklaracje";
				label2.Text="Rozliczenie:";
			}

		}

		/// <summary>
		/// Rows are numbered from 1 in the first column, and sub-items are added in the column
		/// order Formularz, Okres, Podatnik, Cel, Tryb, Data operacji, Status, which the sort
		/// labels rely on. In e-Deklaracje mode, only non-null feeders with a non-empty xslt get a
		/// row. A list of exactly one row is selected and checked, and the multi-select panel is
		/// hidden.
		/// </summary>
		void CreateList()
		{
			listView1.Items.Clear();
			int lp=1;
			if(support==null)
			foreach(IRozliczenie rozl in rozliczenia)
				if(rozl.feeders.Length>0)
				foreach(JupiterFeeder jf in rozl.feeders)
			{
				if(jf!=null && jf.xslt!=null && jf.xslt.Length>0)
				{
					ListViewItem item=new ListViewItem(lp.ToString());lp++;
					item.SubItems.Add(jf.nazwa);
					item.SubItems.Add(jf.okres);
					item.SubItems.Add(jf.podatnik);
					
					if(jf.JestKorekta)
					{
						item.SubItems.Add("korekta");
					}
					else
					{
						item.SubItems.Add("złożenie");
					}

					if(jf.Tryb_roboczy)
					{
						item.UseItemStyleForSubItems=true;
						item.SubItems.Add("roboczy");
					}
					else
					{
						// UseItemStyleForSubItems must be false for the red ForeColor of the
						// "testowy" sub-item to be drawn.
						item.UseItemStyleForSubItems=false;
						ListViewItem.ListViewSubItem subitem=item.SubItems.Add("testowy");
						subitem.ForeColor=Color.Red;
					}

					item.SubItems.Add(jf.DataKontekstowa);
					
					item.SubItems.Add(jf.OstatniaAkcjaOpis);
					item.Tag=jf;
					jf.ActionEvent +=new JupiterFeeder.ActionHandler(jf_Action);
					listView1.Items.Add(item);
				}
			}


			if(support!=null)
			{
				ListViewItem item=new ListViewItem(lp.ToString());lp++;
					item.SubItems.Add(support.kod_systemowy);
					item.SubItems.Add(support.data_od_do);
					item.SubItems.Add(support.nazwa_pelna);

					item.SubItems.Add(support.Cel_zlozenia);
					if(support.Tryb_roboczy)
					{
						item.UseItemStyleForSubItems=true;
						item.SubItems.Add("roboczy");
					}
					else
					{
						item.UseItemStyleForSubItems=false;
						ListViewItem.ListViewSubItem subitem=item.SubItems.Add("testowy");
						subitem.ForeColor=Color.Red;
					}

					item.SubItems.Add(support.data_wytworzenia);
					
					item.SubItems.Add(support.OstatniaAkcjaOpis);
					item.Tag=support;
					support.ActionEvent +=new JPKSupport.ActionHandler(jpk_Action);
					listView1.Items.Add(item);
			}
				if(listView1.Items.Count==1)
				{
					listView1.Items[0].Selected=true;
					listView1.Items[0].Checked=true;
					panelMulti.Visible=false;
				}
				else
				{
					panelMulti.Visible=true;
				}

		}

		/// <summary>
		/// Finds the row by reference equality on Tag and rebuilds all its sub-items from the
		/// feeder's current state. The Lp text is saved and restored around Clear so the row keeps
		/// its number.
		/// </summary>
		private void jf_Action(JupiterFeeder jf)
		{
			foreach(ListViewItem item in listView1.Items)
			{
				if(item.Tag==jf)
				{
					string l=item.Text;
					item.SubItems.Clear();
					item.Text=l;
					item.SubItems.Add(jf.nazwa);
					item.SubItems.Add(jf.okres);
					item.SubItems.Add(jf.podatnik);
					if(jf.JestKorekta)
					{
						item.SubItems.Add("korekta");
					}
					else
					{
						item.SubItems.Add("złożenie");
					}
					if(jf.Tryb_roboczy)
					{
						item.UseItemStyleForSubItems=true;
						item.SubItems.Add("roboczy");
					}
					else
					{
						item.UseItemStyleForSubItems=false;
						ListViewItem.ListViewSubItem subitem=item.SubItems.Add("testowy");
						subitem.ForeColor=Color.Red;
					}
					item.SubItems.Add(jf.DataKontekstowa);
					item.SubItems.Add(jf.OstatniaAkcjaOpis);
				}
			}
		}

		/// <summary>
		/// Rebuilds the row tagged with the JPK object, reading the form's support field, which is
		/// the object CreateList put in that row's Tag.
		/// </summary>
		private void jpk_Action(JPKSupport jpk)
		{
			foreach(ListViewItem item in listView1.Items)
			{
				if(item.Tag==jpk)
				{
					string l=item.Text;
					item.SubItems.Clear();
					item.Text=l;
					item.SubItems.Add(support.kod_systemowy);
					item.SubItems.Add(support.data_od_do);
					item.SubItems.Add(support.nazwa_pelna);
					item.SubItems.Add(support.Cel_zlozenia);
					if(support.Tryb_roboczy)
					{
						item.UseItemStyleForSubItems=true;
						item.SubItems.Add("roboczy");
					}
					else
					{
						item.UseItemStyleForSubItems=false;
						ListViewItem.ListViewSubItem subitem=item.SubItems.Add("testowy");
						subitem.ForeColor=Color.Red;
					}
					item.SubItems.Add(support.data_wytworzenia);
					item.SubItems.Add(support.OstatniaAkcjaOpis);
				}
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Wizzard));
			this.pnlHeader = new System.Windows.Forms.Panel();
			this.lblPodatnik = new System.Windows.Forms.Label();
			this.lblOkres = new System.Windows.Forms.Label();
			this.lblDeklaracja = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.listView1 = new System.Windows.Forms.ListView();
			this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.panelMulti = new System.Windows.Forms.Panel();
			this.checkBoxAll = new System.Windows.Forms.CheckBox();
			this.WizzardCtrl1 = new Paka.WizzardCtrl();
			this.pnlHeader.SuspendLayout();
			this.panelMulti.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlHeader
			// 
			this.pnlHeader.AutoScrollMargin = new System.Drawing.Size(5, 5);
			this.pnlHeader.BackColor = System.Drawing.Color.White;
			this.pnlHeader.Controls.Add(this.lblPodatnik);
			this.pnlHeader.Controls.Add(this.lblOkres);
			this.pnlHeader.Controls.Add(this.lblDeklaracja);
			this.pnlHeader.Controls.Add(this.label4);
			this.pnlHeader.Controls.Add(this.label3);
			this.pnlHeader.Controls.Add(this.label2);
			this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlHeader.Location = new System.Drawing.Point(0, 0);
			this.pnlHeader.Name = "pnlHeader";
			this.pnlHeader.Size = new System.Drawing.Size(774, 58);
			this.pnlHeader.TabIndex = 2;
			// 
			// lblPodatnik
			// 
			this.lblPodatnik.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblPodatnik.Location = new System.Drawing.Point(88, 38);
			this.lblPodatnik.Name = "lblPodatnik";
			this.lblPodatnik.Size = new System.Drawing.Size(525, 16);
			this.lblPodatnik.TabIndex = 5;
			// 
			// lblOkres
			// 
			this.lblOkres.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblOkres.Location = new System.Drawing.Point(88, 22);
			this.lblOkres.Name = "lblOkres";
			this.lblOkres.Size = new System.Drawing.Size(534, 16);
			this.lblOkres.TabIndex = 4;
			// 
			// lblDeklaracja
			// 
			this.lblDeklaracja.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.lblDeklaracja.Location = new System.Drawing.Point(88, 6);
			this.lblDeklaracja.Name = "lblDeklaracja";
			this.lblDeklaracja.Size = new System.Drawing.Size(534, 16);
			this.lblDeklaracja.TabIndex = 3;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 38);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(72, 16);
			this.label4.TabIndex = 2;
			this.label4.Text = "Podatnik:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 22);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 16);
			this.label3.TabIndex = 1;
			this.label3.Text = "Za okres:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 6);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Rozliczenie:";
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader7,
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader6,
            this.columnHeader8,
            this.columnHeader4,
            this.columnHeader5});
			this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.HideSelection = false;
			this.listView1.Location = new System.Drawing.Point(0, 58);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(774, 105);
			this.listView1.TabIndex = 11;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
			this.listView1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.listView1_ItemCheck);
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// columnHeader7
			// 
			this.columnHeader7.Text = "Lp.▲";
			this.columnHeader7.Width = 41;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Formularz";
			this.columnHeader1.Width = 70;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Okres";
			this.columnHeader2.Width = 98;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Podatnik";
			this.columnHeader3.Width = 130;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Cel";
			this.columnHeader6.Width = 70;
			// 
			// columnHeader8
			// 
			this.columnHeader8.Text = "Tryb";
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Data operacji";
			this.columnHeader4.Width = 130;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Status";
			this.columnHeader5.Width = 90;
			// 
			// panelMulti
			// 
			this.panelMulti.Controls.Add(this.checkBoxAll);
			this.panelMulti.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelMulti.Location = new System.Drawing.Point(0, 163);
			this.panelMulti.Name = "panelMulti";
			this.panelMulti.Size = new System.Drawing.Size(774, 23);
			this.panelMulti.TabIndex = 14;
			this.panelMulti.Visible = false;
			// 
			// checkBoxAll
			// 
			this.checkBoxAll.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.checkBoxAll.Location = new System.Drawing.Point(8, 3);
			this.checkBoxAll.Name = "checkBoxAll";
			this.checkBoxAll.Size = new System.Drawing.Size(166, 18);
			this.checkBoxAll.TabIndex = 14;
			this.checkBoxAll.Text = "zaznacz/odznacz wszystkie";
			this.checkBoxAll.CheckedChanged += new System.EventHandler(this.checkBoxAll_CheckedChanged);
			// 
			// WizzardCtrl1
			// 
			this.WizzardCtrl1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.WizzardCtrl1.Location = new System.Drawing.Point(0, 186);
			this.WizzardCtrl1.Name = "WizzardCtrl1";
			this.WizzardCtrl1.Size = new System.Drawing.Size(774, 240);
			this.WizzardCtrl1.TabIndex = 12;
			// 
			// Wizzard
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(774, 426);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.panelMulti);
			this.Controls.Add(this.WizzardCtrl1);
			this.Controls.Add(this.pnlHeader);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(790, 434);
			this.Name = "Wizzard";
			this.ShowInTaskbar = false;
			this.Text = "e-Deklaracje";
			this.Load += new System.EventHandler(this.Wizzard_Load);
			this.pnlHeader.ResumeLayout(false);
			this.panelMulti.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Nothing happens in JPK mode or during a bulk change from the "all" checkbox. The Tags of
		/// the selected rows become the feeder array, and an empty selection gives null. A null
		/// sender marks a call from checkBoxAll_CheckedChanged, and then the checkbox is left as it
		/// is so it does not trigger itself again.
		/// </summary>
		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(checkChanging)return;
			if(support!=null)return;
			if(listView1.SelectedItems.Count>0)
			{
				JupiterFeeder[] jft=new JupiterFeeder[listView1.SelectedItems.Count];
				for(int co=0;co<listView1.SelectedItems.Count;co++)
				{
					jft[co]=(JupiterFeeder)listView1.SelectedItems[co].Tag;
				}
				WizzardCtrl1.Feeders=jft;
				if(sender!=null)
				{
					if(listView1.Items.Count==listView1.SelectedItems.Count)
					{
						checkBoxAll.CheckState=CheckState.Checked;
					}
					else
					{
						checkBoxAll.CheckState=CheckState.Indeterminate;
					}
				}
			}
			else
			{
				WizzardCtrl1.Feeders=null;
				if(sender!=null)
				{
					checkBoxAll.CheckState=CheckState.Unchecked;
				}
			}

				
		}

        private void checkBoxAll_CheckedChanged(object sender, System.EventArgs e)
		{
			// Indeterminate only reports a partial selection, so it must not select or clear all
			// rows.
			if(checkBoxAll.CheckState==CheckState.Indeterminate)return;
			checkChanging=true;
			foreach (ListViewItem item in listView1.Items)
			{
				item.Selected=checkBoxAll.Checked;
			}
			checkChanging=false;
			// A single manual call with a null sender passes the final selection to WizzardCtrl1,
			// because the per-row events were suppressed.
			listView1_SelectedIndexChanged(null,e);
			listView1.Focus();

		}

		/// <summary>
		/// ItemCheck fires before CheckedItems is updated, so diff adds the pending change. For
		/// example, with 3 rows and 2 checked, checking the third gives ch=3, which equals count,
		/// so the checkbox becomes Checked; unchecking one of the 2 gives 1, so it becomes
		/// Indeterminate.
		/// </summary>
		private void SetCheckState(int diff)
		{
			int ch=listView1.CheckedItems.Count+diff;
			int count=listView1.Items.Count;
			if(ch==0)
			{
				checkBoxAll.CheckState=CheckState.Unchecked;
				return;
			}
			if(ch==count)
			{
				checkBoxAll.CheckState=CheckState.Checked;
				return;
			}
			checkBoxAll.CheckState=CheckState.Indeterminate;
			
		}

		/// <summary>
		/// Clicking the column already sorted flips the direction, and a different column starts
		/// ascending. All headers are reset from basicLabels, whose eight entries must match the
		/// eight columns by index, and the arrow is then added to the clicked column.
		/// </summary>
		private void listView1_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			string [] basicLabels=new string[] {"Lp.","Formularz","Okres","Podatnik","Cel","Tryb","Data operacji","Status"};
			
			
			bool asc=true;
			if(listView1.ListViewItemSorter is ListViewItemComparer && ((ListViewItemComparer)listView1.ListViewItemSorter).col==e.Column)
				asc=!((ListViewItemComparer)listView1.ListViewItemSorter).asc;
			listView1.ListViewItemSorter=new ListViewItemComparer(e.Column,asc);

			for( int i=0;i<listView1.Columns.Count;i++)
			{
				listView1.Columns[i].Text=basicLabels[i];
			}
			if(asc)
				listView1.Columns[e.Column].Text=basicLabels[e.Column]+' '+'▲';
			else
				listView1.Columns[e.Column].Text=basicLabels[e.Column]+' '+'▼';

			
		}

		private void listView1_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			if(checkChanging)return;
			if(e.NewValue==CheckState.Checked)
				SetCheckState(1);
			else
				SetCheckState(-1);
		}

		/// <summary>
		/// Sets the static xlib of both EdProcessor and JPKLib to null on each load, then checks
		/// the OS version.
		/// </summary>
		private void Wizzard_Load(object sender, EventArgs e)
		{
			EdProcessor.xlib=null;
			JPKLib.xlib=null;
			CheckSystem();
		}

		private void CheckSystem()
		{
			OperatingSystem os= Environment.OSVersion;
			Version ov=os.Version;
			
			int major=ov.Major;
			int minor=ov.Minor;

			// Version 6.0 and anything below 6 are rejected, so 6.0 shows the message and closes
			// the form, while 6.1 and higher pass.
			if((major<6)||(major==6 && minor==0))
			{
			   MessageBox.Show("W związku ze zmianą protokołu komunikacyjnego przez Ministerstwo Finansów od 1 lipca 2017 r. do wysyłki e-deklaracji wymagany jest system operacyjny Windows 7 lub nowszy.");
			   Close();
			}
		}
	}

	/// <summary>
	/// Keeps two info strings and a label array, storing the array reference as given.
	/// </summary>
	class StepDef
	{
		public string Info1;
		public string Info2;
		public string [] Labels;
		public StepDef(string info1,string info2,string [] labels)
		{
			Info1=info1;
			Info2=info2;
			Labels=labels;
		}
	}
}
