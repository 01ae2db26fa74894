/*
 * Blazor component that edits a device's address. On init, it infers the communication type from
 * the cascaded device's URL, parses that URL into the matching view model through the service, and
 * binds EditedDevice.DeviceAddressModel to that model. Picking another group discards all four
 * models and rebinds to a fresh one. BuildDeviceAddress reverses this, turning the selected model
 * plus LapbAddress into a URL string written back to EditedDevice.Url. The selected type and the
 * four model instances are the state every method shares.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents.EditAddressContainers;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;
using Dormevan.Ui.Services.EditAddressServices;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents;

public partial class EditAddress : ComponentBase
{
    [Inject] private IEditAddressService EditAddressService { get; set; }
    /// <summary>
    /// The default instance only applies until an ancestor cascades an EditedDevice, which then
    /// replaces it.
    /// </summary>
    [CascadingParameter] public EditedDevice EditedDevice { get; set; } = new();

    private DeviceCommunicationType SelectedCommunicationType { get; set; } = DeviceCommunicationType.Gsm;

    /// <summary>
    /// Each list limits the protocol choices offered to its group. GSM excludes TCP and UDP, and
    /// the OpcUa group allows only TCP and HTTPS.
    /// </summary>
    private IEnumerable<ProtocolType> _gsmTypeProtocols = new List<ProtocolType>
    {
        ProtocolType.TRF,
        ProtocolType.HTTP,
        ProtocolType.HTTPS
    };

    private IEnumerable<ProtocolType> _ipTypeProtocols = new List<ProtocolType>
    {
        ProtocolType.HTTP,
        ProtocolType.HTTPS,
        ProtocolType.TCP,
        ProtocolType.UDP,
        ProtocolType.UDPBitstuffing
    };
    
    private IEnumerable<ProtocolType> _opcUaProtocols = new List<ProtocolType>
    {
        ProtocolType.TCP,
        ProtocolType.HTTPS
    };


    private GsmViewModel GsmViewModel { get; set; } = new();
    private TcpIpViewModel TcpIpViewModel { get; set; } = new();
    private SerialPortViewModel SerialPortViewModel { get; set; } = new();
    private OpcUaViewModel OpcUaViewModel { get; set; } = new();

    /// <summary>
    /// Set only when the existing URL is non-empty, and ClearModels leaves it alone, so a group
    /// switch keeps the parsed value and every built URL carries it.
    /// </summary>
    private int LapbAddress { get; set; }

    protected override void OnInitialized() => 
        InitComponent();
    

    private void ChangeSelectedGroup(DeviceCommunicationType selectedDeviceGroup)
    {
    	SelectedCommunicationType = selectedDeviceGroup;
    	// Clearing must come first: if the binding ran before this, DeviceAddressModel would keep
    	// pointing at the discarded instance while the form edits the new one.
    	ClearModels();
    	SetDeviceAddressModelType();
    }

    private void SetDeviceAddressModelType()
    {
    	// None leaves the device with no address model; any value outside the enum's named cases
    	// throws.
    	EditedDevice.DeviceAddressModel = SelectedCommunicationType switch
    	{
    		DeviceCommunicationType.None => null,
    		DeviceCommunicationType.Gsm => GsmViewModel,
    		DeviceCommunicationType.TcpIp => TcpIpViewModel,
    		DeviceCommunicationType.SerialPort => SerialPortViewModel,
    		DeviceCommunicationType.OpcUa => OpcUaViewModel,
    		_ => throw new ArgumentOutOfRangeException()
    	};
    }

    private void SetParamsBySelectedModel()
    {
    	// Only the selected group's model is replaced by the parsed one; the other three keep
    	// their defaults. Because the instance is replaced, the device's model binding has to be
    	// refreshed afterwards.
    	switch (SelectedCommunicationType)
    	{
    		case DeviceCommunicationType.Gsm:
    			GsmViewModel = EditAddressService.GetModelByUrl<GsmViewModel>(EditedDevice.Url);
    			break;
    		case DeviceCommunicationType.SerialPort:
    			SerialPortViewModel = EditAddressService.GetModelByUrl<SerialPortViewModel>(EditedDevice.Url);
    			break;			
    		case DeviceCommunicationType.OpcUa:
    			OpcUaViewModel = EditAddressService.GetModelByUrl<OpcUaViewModel>(EditedDevice.Url);
    			break;
    		case DeviceCommunicationType.TcpIp:
    			TcpIpViewModel = EditAddressService.GetModelByUrl<TcpIpViewModel>(EditedDevice.Url);
    			break;
    		case DeviceCommunicationType.None:
    			break;
    		default:
    			throw new ArgumentOutOfRangeException();
    	}

    	if (!string.IsNullOrEmpty(EditedDevice.Url))
    	{
    		// The Uri constructor throws on a string that is not a valid absolute URI, so a
    		// malformed stored URL fails here rather than being ignored.
    		LapbAddress = EditAddressCommon.GetLapbAddress(new Uri(EditedDevice.Url));
    	}
    }

    private void ClearModels()
    {
    	GsmViewModel = new GsmViewModel();
    	TcpIpViewModel = new TcpIpViewModel();
    	SerialPortViewModel = new SerialPortViewModel();
    	OpcUaViewModel = new OpcUaViewModel();
    }

    private void InitComponent()
    {
    	// Type detection, parsing and binding must run in this order, because each step reads what
    	// the previous one set.
    	SelectedCommunicationType = EditAddressService.GetCommunicationTypeByAddress(EditedDevice.Url);
    	SetParamsBySelectedModel();
    	SetDeviceAddressModelType();
    }

    public void BuildDeviceAddress()
    {
        // Unlike SetDeviceAddressModelType, None and unknown values do not throw here; they clear
        // the URL to an empty string.
        EditedDevice.Url = SelectedCommunicationType switch
        {
            DeviceCommunicationType.Gsm => BuildGsmUrl(),
            DeviceCommunicationType.TcpIp => BuildTcpIpUrl(),
            DeviceCommunicationType.SerialPort => BuildSerialUrl(),
            DeviceCommunicationType.OpcUa => BuildOpcUaUrl(),
            _ => string.Empty
        };
    }

    private string BuildGsmUrl()
    {
        var protocolAddressParams = new ProtocolAddressParams(GsmViewModel.PhoneNumber, LapbAddress,
            GsmViewModel.ProtocolType);
        return EditAddressService.BuildUrlLinkByModel<GsmViewModel, ProtocolAddressParams>(protocolAddressParams);
    }

    private string BuildTcpIpUrl()
    {
        var protocolAddressParams = new ProtocolAddressParams(TcpIpViewModel.IpAddress, LapbAddress,
            TcpIpViewModel.ProtocolType);
        return EditAddressService.BuildUrlLinkByModel<TcpIpViewModel, ProtocolAddressParams>(protocolAddressParams);
    }

    private string BuildSerialUrl()
    {
        // Serial addresses carry a port name and speed instead of a host and protocol type, hence
        // the different parameter record.
        var speedAddressParams = new SpeedAddressParams(SerialPortViewModel.PortName, LapbAddress,
            SerialPortViewModel.Speed);
        return EditAddressService.BuildUrlLinkByModel<SerialPortViewModel, SpeedAddressParams>(speedAddressParams);
    }

    private string BuildOpcUaUrl()
    {
    	var protocolAddressParams = new ProtocolAddressParams(OpcUaViewModel.Address, LapbAddress, OpcUaViewModel.ProtocolType);
    	return EditAddressService.BuildUrlLinkByModel<OpcUaViewModel, ProtocolAddressParams>(protocolAddressParams);
    }
    
}
