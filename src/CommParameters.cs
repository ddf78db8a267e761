/*
 * Holds a card type, protocol, line type and two file names in a base class, with subclasses
 * adding a serial port, Ethernet addresses with boot settings, or FTP addresses with two sets of
 * credentials. Every constructor chain ends in the five-argument base constructor, which is the
 * only place the base fields are set. All values are fixed once built, apart from the three boot
 * addresses on the Ethernet class. Each subclass picks its own line type and leaves the protocol
 * at notcommited, and each ToString appends its own fields to the base text.
 */
using System.Net.NetworkInformation;
using System.Net;
using System.IO.Ports;

namespace PRIDALIN.JalviRel
{
    public class CommParameters
    {
        /// <summary>
        /// Line type: serial for CommParametersSerial, ethernet for the Ethernet and FTP
        /// subclasses, and whatever the caller passes otherwise.
        /// </summary>
        private e_comm_lines line;
        /// <summary>
        /// Exposed as SourceFileName; the constructors take it under the name source_file_name or
        /// settings_file_name.
        /// </summary>
        private string source_file_name;
        /// <summary>
        /// Exposed as CodeFileName. It is empty when the three-argument constructor is used, and it
        /// holds the destination file name for the protocol-based constructor and the FTP subclass.
        /// </summary>
        private string code_file_name;

        /// <summary>
        /// Same as the four-argument line-based constructor, with an empty code file name.
        /// </summary>
        public CommParameters(e_cards card_type, e_comm_lines line, string source_file_name)
            : this(card_type, line, source_file_name, "") { 
        }

        /// <summary>
        /// Chooses a line but no protocol, so Protocol stays notcommited.
        /// </summary>
        public CommParameters(e_cards card_type, e_comm_lines line, string settings_file_name, string code_file_name)
            : this(card_type, e_protocols.notcommited, line, settings_file_name, code_file_name)
        {
        }

        /// <summary>
        /// Chooses a protocol and fixes the line to ethernet; destination_file_name ends up in
        /// CodeFileName. It differs from the overload above only in the enum type of its second
        /// argument, which is what picks between the two.
        /// </summary>
        public CommParameters(e_cards card_type, e_protocols protocol, string source_file_name, string destination_file_name)
            : this(card_type, protocol, e_comm_lines.ethernet, source_file_name, destination_file_name)
        {
        }

               
        
        /// <summary>
        /// These initializers are replaced, since every constructor reaches the five-argument one,
        /// which assigns both fields.
        /// </summary>
        private e_cards card_type = e_cards.TK400;
        private e_protocols protocol = e_protocols.notcommited;
        /// <summary>
        /// Ends every constructor chain, those of the subclasses included; values are stored as
        /// given, without null or empty checks.
        /// </summary>
        public CommParameters(e_cards card_type, e_protocols protocol, e_comm_lines line, string settings_file_name, string code_file_name)
        {
            this.card_type = card_type;
            this.protocol = protocol;
            this.line = line;
            this.source_file_name = settings_file_name;
            this.code_file_name = code_file_name;
        }

        public e_protocols Protocol
        {
            get { return this.protocol; }
        }

        public e_cards CardType
        {
            get { return this.card_type; }
        }

        public e_comm_lines LineType
        {
            get { return this.line; }
        }

        public string SourceFileName
        {
            get { return this.source_file_name; }
        }

        public string CodeFileName
        {
            get { return this.code_file_name; ; }
        }

        /// <summary>
        /// Leaves out the protocol and the code file name; subclasses append their own fields after
        /// this text.
        /// </summary>
        public override string ToString()
        {
            return "card_type=" + this.card_type
                + ", line_type=" + this.line
                + ", source_file_name=" + this.source_file_name;
        }
    }

    /// <summary>
    /// Always uses the serial line and the notcommited protocol; the port name is kept as the given
    /// string.
    /// </summary>
    public class CommParametersSerial : CommParameters
    {
        private string port;
        public CommParametersSerial(e_cards card_type, string source_file_name, string code_file_name,  string port)
            : base (card_type, e_comm_lines.serial, source_file_name, code_file_name)
        {
            this.port = port;
        }

        public string Port
        {
            get { return this.port; }
        }

        /// <summary>
        /// e.g. "card_type=TK400, line_type=serial, source_file_name=a.prm, port=COM1".
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + ", port=" + this.port;
        }
    }

    public class CommParametersEthernet : CommParameters
    {
        /// <summary>
        /// Seven fixed texts, each 13 characters long; the ready text carries two trailing spaces
        /// to reach that length, so editing any of them changes the length.
        /// </summary>
        public static string msg_TK400_download = "TK400 dwnload";
        public static string msg_TK400_upload_code = "TK400 up code";
        public static string msg_TK400_upload_settings = "TK400 up para";
        public static string msg_TK400_ready = "TK400 ready  ";
        public static string msg_TK400_transmition_completed = "TK400 complet";
        public static string msg_TK400_success = "TK400 success";
        public static string msg_TK400_failure = "TK400 failure";

        // Server side parameters
        private IPAddress local_address = null;
        private IPAddress subnet_mask = null;
        private IPAddress gateway_address = null;
        private IPAddress remote_address = null;
        private System.Net.NetworkInformation.PhysicalAddress mac_address = null;
        private ushort remote_port = 0;
        /// <summary>
        /// False from the six-argument constructor and true from the nine-argument one; the
        /// ten-argument form sets it as passed.
        /// </summary>
        private bool use_remote_reset = false;

        // NBOOT parameters
        private IPAddress nboot_ip = null;
        private IPAddress nboot_gateway = null;
        private IPAddress nboot_mask = null;

        /// <summary>
        /// Short form: leaves the subnet mask, gateway and MAC address null and use_remote_reset
        /// false.
        /// </summary>
        public CommParametersEthernet(e_cards card_type, string source_file_name, string code_file_name, IPAddress local_address, IPAddress remote_address, ushort remote_port)
            : base(card_type, e_comm_lines.ethernet, source_file_name, code_file_name)
        {
            this.local_address = local_address;
            this.remote_address = remote_address;  
            this.remote_port = remote_port;
        }

        /// <summary>
        /// Same as the full form, with use_remote_reset set to true.
        /// </summary>
        public CommParametersEthernet(e_cards card_type, string source_file_name, string code_file_name, IPAddress local_address, System.Net.NetworkInformation.PhysicalAddress mac_address, IPAddress remote_address, IPAddress subnet_mask, IPAddress gateway_address, ushort remote_port)
            : this (card_type, source_file_name, code_file_name, local_address, mac_address, remote_address, subnet_mask, gateway_address, remote_port, true)
        {
        }
        public CommParametersEthernet(e_cards card_type, string source_file_name, string code_file_name, IPAddress local_address, System.Net.NetworkInformation.PhysicalAddress mac_address, IPAddress remote_address, IPAddress subnet_mask, IPAddress gateway_address, ushort remote_port, bool use_remote_reset)
            : base(card_type, e_comm_lines.ethernet, source_file_name, code_file_name)
        {
            this.local_address = local_address;
            this.subnet_mask = subnet_mask;
            this.remote_address = remote_address;
            this.gateway_address = gateway_address;
            this.mac_address = mac_address;

            this.remote_port = remote_port;
            this.use_remote_reset = use_remote_reset;
        }

        public IPAddress LocalAddress
        {
            get { return this.local_address; }
        }

        public IPAddress SubnetMask
        {
            get { return this.subnet_mask; }
        }

        public IPAddress GatewayAddress
        {
            get { return this.gateway_address; }
        }

        public ushort RemotePort
        {
            get { return this.remote_port; }
        }

        public IPAddress RemoteAddress
        {
            get { return this.remote_address; }
        }

        public PhysicalAddress MacAddress
        {
            get { return this.mac_address; }
        }

        /// <summary>
        /// Returns use_remote_reset under this name.
        /// </summary>
        public bool UserRemoteReset
        {
            get { return this.use_remote_reset; }
        }

        public IPAddress NBOOTIP
        {
            get { return this.nboot_ip; }
            set { this.nboot_ip = value; }
        }

        public IPAddress NBOOTGateway
        {
            get { return this.nboot_gateway; }
            set { this.nboot_gateway = value; }
        }
        public IPAddress NBOOTMask
        {
            get { return this.nboot_mask; }
            set { this.nboot_mask = value; }
        }

        /// <summary>
        /// Appends the local and remote addresses, with the port after a slash; masks, gateway, MAC
        /// and boot addresses are not included.
        /// </summary>
        public override string ToString()
        {
            return base.ToString()
                + ", local_address=" + this.local_address
                + ", remote_address=" + this.remote_address + " / " + this.remote_port;
        }

    }

    /// <summary>
    /// FTP settings on the ethernet line. The transport protocol is a separate field from the base
    /// Protocol, which stays notcommited.
    /// </summary>
    public class CommParametersFTP : CommParameters
    {
        private IPAddress local_address;
        private IPAddress remote_address;
        private string username;
        private string password;
        private string username2;
        private string password2;
        private e_transport_protocols transport_protocol = e_transport_protocols.notcommited;

        /// <summary>
        /// destination_file_name is passed to the base as the code file name and read back through
        /// CodeFileName.
        /// </summary>
        public CommParametersFTP(e_cards card_type, string source_file_name, string destination_file_name, e_transport_protocols transport_protocol, IPAddress local_address, IPAddress remote_address, string username, string password, string username2, string password2)
            : base(card_type, e_comm_lines.ethernet, source_file_name, destination_file_name)
        {
            this.transport_protocol = transport_protocol;
            this.local_address = local_address;
            this.remote_address = remote_address;
            this.username = username;
            this.password = password;
            this.username2 = username2;
            this.password2 = password2;
        }

        public e_transport_protocols TransportProtocol
        {
            get { return this.transport_protocol; }
        }

        public IPAddress LocalAddress
        {
            get { return this.local_address; }
        }

        public IPAddress RemoteAddress
        {
            get { return this.remote_address; }
        }
        public string UserName
        {
            get { return this.username; }
        }

        public string Password
        {
            get { return this.password; }
        }
        public string UserName2
        {
            get { return this.username2; }
        }

        public string Password2
        {
            get { return this.password2; }
        }

        /// <summary>
        /// Adds only the two addresses; neither user name nor password appears in the text.
        /// </summary>
        public override string ToString()
        {
            return base.ToString()
                + ", local_address=" + this.local_address
                + ", remote_address=" + this.remote_address;
        }

    }
}
