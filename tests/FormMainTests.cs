/*
 * Drives FormMain through reflection, calling its private click handlers and reading its private
 * controls and fields, while DeviceStub plays devices on loopback. FormTest owns one form per test
 * and disposes it afterwards. DeviceTests sets the broadcast variable and the timeout in its
 * constructor, starts the stub with device specs, and only then clicks Search so the devices are
 * listening when the query goes out. On disposal it closes the stub's sockets before the form,
 * which frees port 30718 for the next test; the assembly attribute keeps tests from binding that
 * port at the same time.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Lormerio.Device;
using Xunit;
using Stub = DeviceStub.DeviceStub;

// Every device test binds UDP port 30718 on loopback.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DetectorPP.Tests
{
    /// <summary>
    /// A FormMain created as Main creates it, driven through its own handlers and controls.
    /// </summary>
    public class FormTest : IDisposable
    {
        protected readonly FormMain form = new FormMain();

        /// <summary>
        /// A missing or misspelled field name makes GetField return null, so the test fails with a
        /// NullReferenceException rather than an assertion message.
        /// </summary>
        protected T Get<T>(string field)
        {
            return (T)typeof(FormMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        protected string Text(string field)
        {
            return Get<Control>(field).Text;
        }

        /// <summary>
        /// Passes the form as sender and EventArgs.Empty. An exception thrown inside the handler
        /// reaches the test wrapped in a TargetInvocationException.
        /// </summary>
        protected void Click(string handler)
        {
            typeof(FormMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { form, EventArgs.Empty });
        }

        public virtual void Dispose()
        {
            form.Dispose();
        }
    }

    /// <summary>
    /// Creates no stub, so these clicks run before any search has filled the list.
    /// </summary>
    public class StartTests : FormTest
    {
        [Fact]
        public void StartsReadyAndButtonsBeforeAnySearchDoNothing()
        {
            Assert.Equal("Device Search", form.Text);
            Assert.Equal("Ready", Text("txtStatus"));

            Click("btnNext_Click");
            Click("btnBot_Click");
            Click("btnTop_Click");
            Click("btnSave_Click");

            Assert.Equal("Ready", Text("txtStatus"));
            Assert.Empty(Get<ListView>("listViewDevice").Items);
            Assert.Null(Get<DeviceInfoCollection>("deviceList"));
        }
    }

    public class DeviceTests : FormTest
    {
        /// <summary>
        /// Each spec is IP,CODE,MAC,MASK,GATEWAY. The MACs differ only in their last byte, and the
        /// stub answers network queries and changes only when the record's bytes 8 and 9 match the
        /// last two MAC bytes. That way each query reaches exactly one device.
        /// </summary>
        const string First = "127.0.0.2,2B,00:20:4A:12:34:56,255.0.0.0,127.0.0.1";
        const string Second = "127.0.0.3,ZZ,00:20:4A:12:34:57,255.255.0.0,127.0.0.254";
        const string Third = "127.0.0.4,3Q,00:20:4A:12:34:58,255.255.255.0,127.0.0.4";

        Stub devices;

        public DeviceTests()
        {
            // Uses the same address the stub binds its broadcast socket to in Start. The timeout
            // of 100 matches the value the last test passes to Search.FindDevices.
            Environment.SetEnvironmentVariable("LORMERIO_BROADCAST_ADDRESS", "127.255.255.255");
            Get<NumericUpDown>("nudTimeout").Value = 100;
        }

        void Start(params string[] specs)
        {
            devices = new Stub(IPAddress.Parse("127.255.255.255"), specs);
        }

        public override void Dispose()
        {
            // devices stays null when a test never calls Start, and a test that has already
            // disposed the stub sets it back to null.
            if (devices != null)
                devices.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Reads the Type, IP Address and MAC address columns, in that order.
        /// </summary>
        string[] Row(int index)
        {
            ListViewItem item = Get<ListView>("listViewDevice").Items[index];
            return new[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text };
        }

        /// <summary>
        /// The counter and the address fields of the Details tab.
        /// </summary>
        string Shown()
        {
            return String.Join(" ", Text("txtOf"), Text("txtIpAddr"), Text("txtSubnetMask"), Text("txtDefaultGateway"));
        }

        bool[] Locked()
        {
            return new[] { Get<TextBox>("txtIpAddr").ReadOnly, Get<TextBox>("txtSubnetMask").ReadOnly, Get<TextBox>("txtDefaultGateway").ReadOnly };
        }

        [Fact]
        public void SearchListsEveryDeviceAndShowsTheFirstOnesDetails()
        {
            // Code 2B is listed by its product name, while ZZ is listed as unknown.
            Start(First, Second);

            Click("btnSearch_Click");

            Assert.Equal("2 devices found", Text("txtStatus"));
            ListView list = Get<ListView>("listViewDevice");
            Assert.Equal(new[] { "Type", "IP Address", "MAC address" },
                new[] { list.Columns[0].Text, list.Columns[1].Text, list.Columns[2].Text });
            Assert.Equal(new[] { "Unitest", "127.0.0.2", "00:20:4A:12:34:56" }, Row(0));
            Assert.Equal(new[] { "ZZ (Unknown)", "127.0.0.3", "00:20:4A:12:34:57" }, Row(1));
            Assert.Equal("2B Unitest 00:20:4A:12:34:56", String.Join(" ", Text("txtId"), Text("txtDeviceType"), Text("txtMac")));
            Assert.Equal("1 of 2 127.0.0.2 255.0.0.0 127.0.0.1", Shown());
            Assert.Equal(new[] { false, false, false }, Locked());
        }

        [Fact]
        public void SearchFindingNothingLeavesTheButtonsNothingToDo()
        {
            // With no stub bound, nothing answers, so the search finds zero devices and the
            // navigation and save buttons have no item to act on.
            Click("btnSearch_Click");
            Click("btnBot_Click");
            Click("btnNext_Click");
            Click("btnSave_Click");

            Assert.Equal("0 devices found", Text("txtStatus"));
            Assert.Empty(Get<ListView>("listViewDevice").Items);
            Assert.Equal("", Text("txtOf"));
        }

        [Fact]
        public void NavigationMovesTheCounterAndTheDetails()
        {
            Start(First, Second, Third);
            Click("btnSearch_Click");

            Click("btnNext_Click");
            Assert.Equal("2 of 3 127.0.0.3 255.255.0.0 127.0.0.254", Shown());
            Click("btnBot_Click");
            Assert.Equal("3 of 3 127.0.0.4 255.255.255.0 127.0.0.4", Shown());
            // Next on the last item stays at 3 of 3 and does not wrap to the first.
            Click("btnNext_Click");
            Assert.Equal("3 of 3 127.0.0.4 255.255.255.0 127.0.0.4", Shown());
            Click("btnPrev_Click");
            Assert.Equal("2 of 3 127.0.0.3 255.255.0.0 127.0.0.254", Shown());
            Click("btnTop_Click");
            Assert.Equal("1 of 3 127.0.0.2 255.0.0.0 127.0.0.1", Shown());
        }

        [Fact]
        public void SaveSendsTheEditedAddressesToTheDevice()
        {
            Start(First, Second);
            Click("btnSearch_Click");
            Click("btnNext_Click");

            // A mistyped address is refused, and the program goes on.
            Get<TextBox>("txtIpAddr").Text = "127.0.0.300";
            Click("btnSave_Click");
            // 300 is out of range for an IPv4 byte. The form reports the failure in the status
            // text and keeps running, which lets the next save go ahead.
            Assert.Equal("Failed to sent a request.", Text("txtStatus"));

            Get<TextBox>("txtIpAddr").Text = "127.0.0.9";
            Get<TextBox>("txtSubnetMask").Text = "255.255.255.0";
            Get<TextBox>("txtDefaultGateway").Text = "127.0.0.10";
            Click("btnSave_Click");

            Assert.Equal("Successfully sent a request.", Text("txtStatus"));
            // The list row takes the new address at once, before any new search.
            Assert.Equal("127.0.0.9", Row(1)[1]);

            // A new search finds the device at its new address, with the new mask and gateway.
            Click("btnSearch_Click");
            // The stub rebinds the device's socket at the saved address and keeps the saved mask
            // and gateway, so a new search reports all three.
            Assert.Equal(new[] { "ZZ (Unknown)", "127.0.0.9", "00:20:4A:12:34:57" }, Row(1));
            Click("btnBot_Click");
            Assert.Equal("2 of 2 127.0.0.9 255.255.255.0 127.0.0.10", Shown());
        }

        [Fact]
        public void ClearEmptiesTheListAndFieldsAndSaveThenDoesNothing()
        {
            Start(First);
            Click("btnSearch_Click");

            // After Clear, the address field is empty but the mask and gateway fields show
            // 0.0.0.0.
            Click("btnClear_Click");

            Assert.Empty(Get<ListView>("listViewDevice").Items);
            Assert.Equal(new[] { "", "", "", "", "0.0.0.0", "0.0.0.0", "" },
                new[] { Text("txtId"), Text("txtDeviceType"), Text("txtMac"), Text("txtIpAddr"),
                    Text("txtSubnetMask"), Text("txtDefaultGateway"), Text("txtOf") });

            Get<TextBox>("txtIpAddr").Text = "127.0.0.9";
            Click("btnSave_Click");
            // The status still holds the text from the earlier search, which shows that Save sent
            // nothing after the list was cleared.
            Assert.Equal("1 devices found", Text("txtStatus"));
        }

        [Fact]
        public void DeviceThatNoLongerAnswersShowsZerosAndLocksTheAddresses()
        {
            Start(First, Second);
            Click("btnSearch_Click");
            // Closes every device socket, so moving to the second device gets no answer to its
            // network query. Setting the field to null keeps Dispose from closing the stub twice.
            devices.Dispose();
            devices = null;

            Click("btnNext_Click");

            // The IP address still comes from the search list, while the mask and gateway fall
            // back to 0.0.0.0.
            Assert.Equal("2 of 2 127.0.0.3 0.0.0.0 0.0.0.0", Shown());
            Assert.Equal(new[] { true, true, true }, Locked());
        }

        [Fact]
        public void GetDeviceInfoFindsADeviceOfASearchByItsMac()
        {
            Start(First, Second);

            // Calls the search directly, without the form, using the same 100 timeout that the
            // form tests set on nudTimeout.
            DeviceInfoCollection found = Search.FindDevices(100, new Products());

            Assert.Equal("127.0.0.3", Search.GetDeviceInfo(found, "00:20:4A:12:34:57").IpAddressString);
            // Third's MAC belongs to no started device, so it is absent from the search result and
            // the lookup gives null.
            Assert.Null(Search.GetDeviceInfo(found, "00:20:4A:12:34:58"));
        }
    }
}
