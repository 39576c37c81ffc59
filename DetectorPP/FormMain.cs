/*
 * Runs a small window that searches the network for devices, lists them and lets the user view and
 * edit one device's IP address, subnet mask and default gateway. FindDevices fills deviceList,
 * populateListView mirrors it into the list rows, and displayDeviceInfo renders the entry at
 * selectedDeviceIndex. The list selection, the arrow buttons and Save all share that one index.
 * The timeout box sets the wait for both the search and the per-device config query.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;

using Lormerio.Device;

namespace DetectorPP
{
	/// <summary>
	/// Test program for connecting to Lormerio Device Server/Embedded device.
	/// This program use 'device' assembly library for main operation.
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		private MainMenu mainMenu1;
		/// <summary>
		/// Null until a search runs, and set back to null by clearDeviceInfo. Code that indexes it
		/// checks for null first, directly or through displayDeviceInfo.
		/// </summary>
		private DeviceInfoCollection deviceList;
		/// <summary>
		/// Zero-based position shared by deviceList and the list view rows, because
		/// populateListView adds one row per entry in the same order.
		/// </summary>
		private int selectedDeviceIndex;
		/// <summary>
		/// Created once and passed to every search call.
		/// </summary>
		private Products products;
		private Button btnSearch;
		private Button btnPrev;
		private Button btnNext;
		private Button btnClear;
		private TextBox txtStatus;
		/// <summary>
		/// Milliseconds, limited to 100..10000 in steps of 100 with a default of 500.
		/// </summary>
		private NumericUpDown nudTimeout;
		private TabControl tabControl1;
		private TabPage tabDetails;
		private TextBox txtOf;
		private Label labelDefaultGateway;
		private Label labelSubnetMask;
		private Label labelIPAddress;
		private TextBox txtDefaultGateway;
		private TextBox txtSubnetMask;
		private TextBox txtIpAddr;
		private TextBox txtMac;
		private TextBox txtDeviceName;
		private Label labelMAC;
		private Label labelDeviceName;
		private TextBox txtId;
		private Label labelID;
		private TabPage tabList;
		private ListView listViewDevice;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;
		private ColumnHeader columnHeader3;
		private Button btnBot;
		private Button btnTop;
		private Button btnSave;
		private Label labelDeviceType;
		private TextBox txtDeviceType;
		private Label labelTimeout;

		/// <summary>
		/// Constructor for main window
		/// </summary>
		public FormMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			deviceList = null;
			selectedDeviceIndex = 0;

			products = new Products();
			// Must follow InitializeComponent, since status writes to txtStatus.
			status("Ready");
		}

		private void LoadPibFile(string pibFile)
		{
		}
 
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			mainMenu1 = new System.Windows.Forms.MainMenu();
			btnSearch = new System.Windows.Forms.Button();
			btnPrev = new System.Windows.Forms.Button();
			btnNext = new System.Windows.Forms.Button();
			btnClear = new System.Windows.Forms.Button();
			txtStatus = new System.Windows.Forms.TextBox();
			labelTimeout = new System.Windows.Forms.Label();
			nudTimeout = new System.Windows.Forms.NumericUpDown();
			tabControl1 = new System.Windows.Forms.TabControl();
			tabList = new System.Windows.Forms.TabPage();
			listViewDevice = new System.Windows.Forms.ListView();
			columnHeader1 = new System.Windows.Forms.ColumnHeader();
			columnHeader2 = new System.Windows.Forms.ColumnHeader();
			columnHeader3 = new System.Windows.Forms.ColumnHeader();
			tabDetails = new System.Windows.Forms.TabPage();
			labelDeviceType = new System.Windows.Forms.Label();
			txtDeviceType = new System.Windows.Forms.TextBox();
			btnSave = new System.Windows.Forms.Button();
			btnBot = new System.Windows.Forms.Button();
			btnTop = new System.Windows.Forms.Button();
			txtOf = new System.Windows.Forms.TextBox();
			labelDefaultGateway = new System.Windows.Forms.Label();
			labelSubnetMask = new System.Windows.Forms.Label();
			labelIPAddress = new System.Windows.Forms.Label();
			txtDefaultGateway = new System.Windows.Forms.TextBox();
			txtSubnetMask = new System.Windows.Forms.TextBox();
			txtIpAddr = new System.Windows.Forms.TextBox();
			txtMac = new System.Windows.Forms.TextBox();
			txtDeviceName = new System.Windows.Forms.TextBox();
			labelMAC = new System.Windows.Forms.Label();
			labelDeviceName = new System.Windows.Forms.Label();
			txtId = new System.Windows.Forms.TextBox();
			labelID = new System.Windows.Forms.Label();
			// 
			// btnSearch
			// 
			this.btnSearch.Location = new System.Drawing.Point(1, 219);
			this.btnSearch.Size = new System.Drawing.Size(56, 21);
			this.btnSearch.Text = "Search";
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// btnPrev
			// 
			this.btnPrev.Location = new System.Drawing.Point(41, 3);
			this.btnPrev.Size = new System.Drawing.Size(33, 20);
			this.btnPrev.Text = "<<";
			this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);
			// 
			// btnNext
			// 
			this.btnNext.Location = new System.Drawing.Point(78, 3);
			this.btnNext.Size = new System.Drawing.Size(33, 20);
			this.btnNext.Text = ">>";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(1, 242);
			this.btnClear.Size = new System.Drawing.Size(56, 21);
			this.btnClear.Text = "Clear";
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// txtStatus
			// 
			this.txtStatus.Location = new System.Drawing.Point(60, 219);
			this.txtStatus.ReadOnly = true;
			this.txtStatus.Size = new System.Drawing.Size(177, 21);
			// 
			// labelTimeout
			// 
			this.labelTimeout.Location = new System.Drawing.Point(68, 243);
			this.labelTimeout.Size = new System.Drawing.Size(79, 18);
			this.labelTimeout.Text = "Timeout (ms)";
			// 
			// nudTimeout
			// 
			this.nudTimeout.Increment = new System.Decimal(new int[] {
																		 100,
																		 0,
																		 0,
																		 0});
			this.nudTimeout.Location = new System.Drawing.Point(153, 241);
			this.nudTimeout.Maximum = new System.Decimal(new int[] {
																	   10000,
																	   0,
																	   0,
																	   0});
			this.nudTimeout.Minimum = new System.Decimal(new int[] {
																	   100,
																	   0,
																	   0,
																	   0});
			this.nudTimeout.Size = new System.Drawing.Size(84, 22);
			this.nudTimeout.Value = new System.Decimal(new int[] {
																	 500,
																	 0,
																	 0,
																	 0});
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabList);
			this.tabControl1.Controls.Add(this.tabDetails);
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(240, 213);
			// 
			// tabList
			// 
			this.tabList.Controls.Add(this.listViewDevice);
			this.tabList.Location = new System.Drawing.Point(0, 0);
			this.tabList.Size = new System.Drawing.Size(240, 190);
			this.tabList.Text = "List";
			// 
			// listViewDevice
			// 
			this.listViewDevice.Columns.Add(this.columnHeader1);
			this.listViewDevice.Columns.Add(this.columnHeader2);
			this.listViewDevice.Columns.Add(this.columnHeader3);
			this.listViewDevice.FullRowSelect = true;
			this.listViewDevice.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewDevice.Location = new System.Drawing.Point(7, 3);
			this.listViewDevice.Size = new System.Drawing.Size(226, 184);
			this.listViewDevice.View = System.Windows.Forms.View.Details;
			this.listViewDevice.ItemActivate += new System.EventHandler(this.listViewDevice_ItemActivate);
			this.listViewDevice.SelectedIndexChanged += new System.EventHandler(this.listViewDevice_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Type";
			this.columnHeader1.Width = 50;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "IP Address";
			this.columnHeader2.Width = 110;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "MAC address";
			this.columnHeader3.Width = 140;
			// 
			// tabDetails
			// 
			this.tabDetails.Controls.Add(this.labelDeviceType);
			this.tabDetails.Controls.Add(this.txtDeviceType);
			this.tabDetails.Controls.Add(this.btnSave);
			this.tabDetails.Controls.Add(this.btnBot);
			this.tabDetails.Controls.Add(this.btnTop);
			this.tabDetails.Controls.Add(this.txtOf);
			this.tabDetails.Controls.Add(this.btnNext);
			this.tabDetails.Controls.Add(this.btnPrev);
			this.tabDetails.Controls.Add(this.labelDefaultGateway);
			this.tabDetails.Controls.Add(this.labelSubnetMask);
			this.tabDetails.Controls.Add(this.labelIPAddress);
			this.tabDetails.Controls.Add(this.txtDefaultGateway);
			this.tabDetails.Controls.Add(this.txtSubnetMask);
			this.tabDetails.Controls.Add(this.txtIpAddr);
			this.tabDetails.Controls.Add(this.txtMac);
			this.tabDetails.Controls.Add(this.txtDeviceName);
			this.tabDetails.Controls.Add(this.labelMAC);
			this.tabDetails.Controls.Add(this.labelDeviceName);
			this.tabDetails.Controls.Add(this.txtId);
			this.tabDetails.Controls.Add(this.labelID);
			this.tabDetails.Location = new System.Drawing.Point(0, 0);
			this.tabDetails.Size = new System.Drawing.Size(232, 187);
			this.tabDetails.Text = "Details";
			// 
			// labelDeviceType
			// 
			this.labelDeviceType.Location = new System.Drawing.Point(4, 48);
			this.labelDeviceType.Size = new System.Drawing.Size(76, 20);
			this.labelDeviceType.Text = "Device Type";
			// 
			// txtDeviceType
			// 
			this.txtDeviceType.Location = new System.Drawing.Point(87, 45);
			this.txtDeviceType.ReadOnly = true;
			this.txtDeviceType.Size = new System.Drawing.Size(149, 21);
			// 
			// btnSave
			// 
			this.btnSave.Location = new System.Drawing.Point(166, 167);
			this.btnSave.Size = new System.Drawing.Size(70, 21);
			this.btnSave.Text = "Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// btnBot
			// 
			this.btnBot.Location = new System.Drawing.Point(115, 3);
			this.btnBot.Size = new System.Drawing.Size(33, 20);
			this.btnBot.Text = ">|";
			this.btnBot.Click += new System.EventHandler(this.btnBot_Click);
			// 
			// btnTop
			// 
			this.btnTop.Location = new System.Drawing.Point(4, 3);
			this.btnTop.Size = new System.Drawing.Size(33, 20);
			this.btnTop.Text = "|<";
			this.btnTop.Click += new System.EventHandler(this.btnTop_Click);
			// 
			// txtOf
			// 
			this.txtOf.Location = new System.Drawing.Point(155, 3);
			this.txtOf.ReadOnly = true;
			this.txtOf.Size = new System.Drawing.Size(81, 21);
			this.txtOf.Text = " 0";
			// 
			// labelDefaultGateway
			// 
			this.labelDefaultGateway.Location = new System.Drawing.Point(4, 148);
			this.labelDefaultGateway.Size = new System.Drawing.Size(76, 20);
			this.labelDefaultGateway.Text = "Default GW";
			// 
			// labelSubnetMask
			// 
			this.labelSubnetMask.Location = new System.Drawing.Point(4, 128);
			this.labelSubnetMask.Size = new System.Drawing.Size(76, 20);
			this.labelSubnetMask.Text = "Subnet Mask";
			// 
			// labelIPAddress
			// 
			this.labelIPAddress.Location = new System.Drawing.Point(4, 108);
			this.labelIPAddress.Size = new System.Drawing.Size(76, 20);
			this.labelIPAddress.Text = "IP Address";
			// 
			// txtDefaultGateway
			// 
			this.txtDefaultGateway.Location = new System.Drawing.Point(87, 145);
			this.txtDefaultGateway.Size = new System.Drawing.Size(149, 21);
			// 
			// txtSubnetMask
			// 
			this.txtSubnetMask.Location = new System.Drawing.Point(87, 125);
			this.txtSubnetMask.Size = new System.Drawing.Size(149, 21);
			// 
			// txtIpAddr
			// 
			this.txtIpAddr.Location = new System.Drawing.Point(87, 105);
			this.txtIpAddr.Size = new System.Drawing.Size(149, 21);
			// 
			// txtMac
			// 
			this.txtMac.Location = new System.Drawing.Point(87, 85);
			this.txtMac.ReadOnly = true;
			this.txtMac.Size = new System.Drawing.Size(149, 21);
			// 
			// txtDeviceName
			// 
			this.txtDeviceName.Location = new System.Drawing.Point(87, 65);
			this.txtDeviceName.ReadOnly = true;
			this.txtDeviceName.Size = new System.Drawing.Size(149, 21);
			// 
			// labelMAC
			// 
			this.labelMAC.Location = new System.Drawing.Point(4, 88);
			this.labelMAC.Size = new System.Drawing.Size(76, 20);
			this.labelMAC.Text = "MAC";
			// 
			// labelDeviceName
			// 
			this.labelDeviceName.Location = new System.Drawing.Point(4, 68);
			this.labelDeviceName.Size = new System.Drawing.Size(76, 20);
			this.labelDeviceName.Text = "Device Name";
			// 
			// txtId
			// 
			this.txtId.Location = new System.Drawing.Point(87, 25);
			this.txtId.ReadOnly = true;
			this.txtId.Size = new System.Drawing.Size(149, 21);
			// 
			// labelID
			// 
			this.labelID.Location = new System.Drawing.Point(4, 28);
			this.labelID.Size = new System.Drawing.Size(76, 20);
			this.labelID.Text = "ID";
			// 
			// FormMain
			// 
			this.BackColor = System.Drawing.SystemColors.Info;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.nudTimeout);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.btnClear);
			this.Controls.Add(this.labelTimeout);
			this.Controls.Add(this.txtStatus);
			this.Controls.Add(this.btnSearch);
			this.Menu = this.mainMenu1;
			this.Text = "Device Search";

		}
		#endregion


		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Blocks until the form closes.
			Application.Run(new FormMain());
		}

		/// <summary>
		/// Search event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			// The control's minimum is 100 and its steps are 100, so the cast yields a positive
			// whole number of milliseconds.
			FindDevices((int)nudTimeout.Value);
		}

		/// <summary>
		/// Search device.
		/// </summary>
		/// <param name="timeoutMilli"></param>
		private void FindDevices(int timeoutMilli)
		{				
			status("Searching...");
			// Clears the old list and fields first, so no stale device stays on screen alongside
			// the new results.
			clearDeviceInfo();
			deviceList = Search.FindDevices(timeoutMilli, products);
			status(deviceList.Count.ToString()+" devices found");
			selectedDeviceIndex = 0;
			// Selecting row 0 raises SelectedIndexChanged, which sets the index to 0 again and
			// keeps the list and the index in agreement.
			populateListView();
			if(listViewDevice.Items.Count > 0)
			{
				listViewDevice.Items[0].Selected = true; // set top
			}
			// With zero devices found, this takes the else branch and blanks the "n of m" counter.
			displayDeviceInfo();
		}

		/// <summary>
		/// Populate device list.
		/// </summary>
		private void populateListView()
		{
			listViewDevice.Items.Clear();
			
			foreach(DeviceInfo di in deviceList)
			{
				// Column order is Type, IP, MAC, matching the headers. Save relies on IP being
				// sub-item 1.
				listViewDevice.Items.Add(new ListViewItem(new string[]{di.ProductType, di.IpAddressString, di.MacAddressString}));
			}
		}

		/// <summary>
		/// Display device information
		/// </summary>
		private void displayDeviceInfo()
		{
			// Covers both no search yet (null) and an index past the end.
			if(deviceList != null && deviceList.Count > selectedDeviceIndex )
			{
				// adjust
				if(selectedDeviceIndex < listViewDevice.Items.Count && listViewDevice.SelectedIndices.Count == 1 && listViewDevice.SelectedIndices[0] != selectedDeviceIndex )
				{
					listViewDevice.Items[selectedDeviceIndex].Selected = true;
					listViewDevice.EnsureVisible(selectedDeviceIndex);
				}

				DeviceInfo di = deviceList[selectedDeviceIndex];
				txtId.Text = di.ID;
				txtDeviceType.Text = di.ProductType;
				txtMac.Text = di.MacAddressString;
				txtIpAddr.Text = di.IpAddressString;
				// Index 0 of 3 devices shows "1 of 3".
				txtOf.Text = ""+(selectedDeviceIndex+1)+" of "+deviceList.Count;
				// A positive result means the query answered, and the code then reads subnet mask
				// and gateway from di. Only then do the address fields become editable.
				int ret = Network.GetConfig(di, (int)nudTimeout.Value);

				if(ret > 0)
				{
					// get subnet mask and default gw
					txtSubnetMask.Text = di.SubnetMaskString;
					txtDefaultGateway.Text = di.DefaultGatewayString;
					txtIpAddr.ReadOnly = false;
					txtSubnetMask.ReadOnly = false;
					txtDefaultGateway.ReadOnly = false;
				}
				else
				{
					// Without a config answer, placeholder addresses are shown and editing is
					// locked.
					txtSubnetMask.Text = "0.0.0.0";
					txtDefaultGateway.Text = "0.0.0.0";
					txtSubnetMask.ReadOnly = true;
					txtDefaultGateway.ReadOnly = true;
					txtIpAddr.ReadOnly = true;
				}
			}
			else
			{
				txtOf.Text = "";
			}
		}

		/// <summary>
		/// Display status message on status bar
		/// </summary>
		/// <param name="str"></param>
		private void status(string str)
		{
			txtStatus.Text = str;	
		}

		/// <summary>
		/// Clear button handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnClear_Click(object sender, System.EventArgs e)
		{
			clearDeviceInfo();
		}

		/// <summary>
		/// Clear current device data
		/// </summary>
		private void clearDeviceInfo()
		{
			// Leaves the same state as the constructor: no list, index 0, empty counter.
			listViewDevice.Items.Clear();
			txtId.Text = "";
			txtDeviceName.Text = "";
			txtDeviceType.Text = "";
			txtMac.Text = "";
			txtIpAddr.Text = "";
			txtSubnetMask.Text = "0.0.0.0";
			txtDefaultGateway.Text = "0.0.0.0";
			deviceList = null;
			selectedDeviceIndex = 0;
			txtOf.Text = "";
		}

		/// <summary>
		/// Move to previous in device list
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnPrev_Click(object sender, System.EventArgs e)
		{
			// Only the lower bound is checked here. displayDeviceInfo handles a null or empty
			// list.
			if(selectedDeviceIndex > 0)
			{
				selectedDeviceIndex --;
				displayDeviceInfo();
			}
		}

		/// <summary>
		/// Move to next in device list.
		/// Next button handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			// With 3 devices at index 2, 2+1 is not below 3, so nothing moves.
			if(deviceList != null && (selectedDeviceIndex+1) < deviceList.Count)
			{
				selectedDeviceIndex ++;
				displayDeviceInfo();
			}
		}

		/// <summary>
		/// Item selected in list. move to details and display
		/// details.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void listViewDevice_ItemActivate(object sender, System.EventArgs e)
		{
			if(listViewDevice.SelectedIndices.Count == 1)
			{
				// Activation also opens tab index 1, the Details page, which was added second.
				selectedDeviceIndex = listViewDevice.SelectedIndices[0];
				displayDeviceInfo();
				tabControl1.SelectedIndex = 1;
			}
		}

		/// <summary>
		/// Move to top
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnTop_Click(object sender, System.EventArgs e)
		{
			// With no devices, displayDeviceInfo only blanks the counter.
			selectedDeviceIndex = 0;
			displayDeviceInfo();
		}

		/// <summary>
		/// Move to bottom
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnBot_Click(object sender, System.EventArgs e)
		{
			if(deviceList != null)
			{
				// Keeps the index at 0 instead of -1 when the list is empty.
				if(deviceList.Count == 0)
					selectedDeviceIndex = 0;
				else
					selectedDeviceIndex = deviceList.Count-1;
				displayDeviceInfo();
			}
		}

		/// <summary>
		/// Item selected. keep index of selected item for later use when
		/// details tab activated.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void listViewDevice_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(listViewDevice.SelectedIndices.Count == 1)
			{
				// Only records the index. The details are refreshed later, when activation or a
				// navigation button calls displayDeviceInfo.
				selectedDeviceIndex = listViewDevice.SelectedIndices[0];
			}
		}

		/// <summary>
		/// Save handler. Send change request (using SetConfig) based on
		/// displayed content.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			// Nothing to save before a search or when the index is out of range.
			if(deviceList == null || selectedDeviceIndex >= deviceList.Count)
			{
				return;
			}

			status("Saving...");
			DeviceInfo devInfo = deviceList[selectedDeviceIndex];
			// The edited text is written into the DeviceInfo before SetConfig, which sends what
			// that object holds. Text that is not an address is not sent.
			try
			{
				devInfo.IpAddressString = txtIpAddr.Text;
				devInfo.SubnetMaskString = txtSubnetMask.Text;
				devInfo.DefaultGatewayString = txtDefaultGateway.Text;
			}
			catch(FormatException)
			{
				status("Failed to sent a request.");
				return;
			}
			// A positive return counts as the request being sent.
			int ret = Network.SetConfig(devInfo);
			
			if(ret > 0)
			{
				status("Successfully sent a request.");
			}
			else
			{
				status("Failed to sent a request.");
			}

			// keep changed values
			deviceList[selectedDeviceIndex].IpAddressString = txtIpAddr.Text;
			deviceList[selectedDeviceIndex].SubnetMaskString = txtSubnetMask.Text;
			deviceList[selectedDeviceIndex].DefaultGatewayString = txtDefaultGateway.Text;

			// write changed values to list view
			listViewDevice.Items[selectedDeviceIndex].SubItems[1].Text = txtIpAddr.Text;
		}

	}
}
