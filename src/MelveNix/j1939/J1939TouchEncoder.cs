using System.Diagnostics;
using System.Linq;
using System.Text;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using MelveNix.src;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using MelveNix.src.j1939.DataFrame;
using MelveNix.src.j1939.Messages;
using MelveNix.src.Utils;

using static MelveNix.src.j1939.J1939StandardPGN;

namespace MelveNix.j1939
{
    /// <summary>
    /// J1939 Touch Encoder <br></br>
    /// Implement ITouchEncoder <seealso cref="ITouchEncoder"/> <br></br>
    /// To instantiate a J1939 Touch Encoder, use the TEDeviceFactory class <seealso cref="TEDeviceFactory.GetDevice"/>
    /// </summary>
    public class J1939TouchEncoder : ITouchEncoder
    {
        private readonly ILogger TELogger;
        public Name Name { get; }
        private IJ1939ControllerApplication ControllerApplication { get; }
        public TouchEncoderType Type { get; }

        public string FirmwareVersion { get; init; }
        public string BootloaderVersion { get; }

        public string ProjectVersion { get; }

        public string Interface
        {
            get
            {
                // An unclaimed device is shown with "None" instead of the null address in hex, so
                // log lines and exception text read "device:channel:None".
                if (Address == J1939ControllerApplication.NullAddress)
                {
                    return $"{ControllerApplication.DeviceName}:{ControllerApplication.ChannelHandleName}:None";
                }
                return $"{ControllerApplication.DeviceName}:{ControllerApplication.ChannelHandleName}:{Address:X}";
            }
        }
        private void Log(LogLevel severity, string msg)
        {
            TELogger.Log(severity, Interface + " : " + msg);
        }

        /// <summary>
        /// Signal 0 to 255, which Indicates whether the destination is specific, global, or null.
        /// </summary>
        public byte Address
        {
            get
            {
                // Address is looked up on every read, so it follows claims made after construction
                // and can change between two uses in one method.
                return ControllerApplication.GetDeviceAddress(Name);
            }
        }

        /// <summary>
        /// J1939 Touch encoder constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ControllerApplication"></param>
        /// <param name="logger"></param>
        public J1939TouchEncoder(Name name, IJ1939ControllerApplication ControllerApplication, ILogger logger = null)
        {
            this.TELogger = logger ?? NullLogger.Instance;

            this.Name = name;

            this.ControllerApplication = ControllerApplication;

            this.Type = TouchEncoderType.J1939;

            // The constructor queries the device over the bus, so building an instance blocks
            // until PGNRequest answers or GetVersion falls back to its "??" placeholders.
            string[] aStringVersion = GetVersion();

            // GetVersion returns fields split on '*', each tagged by a leading letter, so a field
            // is found by prefix rather than by position. A tagged field lacking ':' would make
            // Split(":")[1] throw out of the constructor.
            string firmVersion = aStringVersion.FirstOrDefault(data => data.StartsWith("F")) ?? "";
            string bootVersion = aStringVersion.FirstOrDefault(data => data.StartsWith("B")) ?? "";

            // A missing firmware or bootloader field becomes "Unknown1", while a missing project
            // field becomes "None" below; callers comparing these strings must tell the two cases
            // apart.
            this.FirmwareVersion = !string.IsNullOrEmpty(firmVersion) ? firmVersion.Split(":")[1] : "Unknown1";
            this.BootloaderVersion = !string.IsNullOrEmpty(bootVersion) ? bootVersion.Split(":")[1] : "Unknown1";

            string? projectVersion = aStringVersion.FirstOrDefault(data => data.StartsWith("P"));
            if (projectVersion != null)
            {
                this.ProjectVersion = projectVersion.Split(":")[1];
            }
            else
            {
                this.ProjectVersion = "None";
            }
        }

        /// <summary>
        /// Wait for address claim. Check the name on an address claim message if it is this touch encoder.
        /// </summary>
        /// <param name="timeout">Time to wait for Address claim.</param>
        public void WaitForAddressClaim(int timeout = 10000)
        {
            Log(LogLevel.Trace, "wait for address claim");

            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();

            // The event must be registered before waiting and unregistered after, or claims seen
            // outside the window would queue into a disposed collection.
            using (ValueEvent<AddressClaimMsg> addressClaimEvent = new ValueEvent<AddressClaimMsg>())
            {
                ControllerApplication.EnableAddressClaimMsg(Name, addressClaimEvent);

                byte DeviceAddress = J1939ControllerApplication.NullAddress;
                // The loop ends early only after a full 500 ms wait with no claim traffic while an
                // address is held; a bus that keeps sending claims holds it until the timeout.
                // With no claim at all it returns quietly after the timeout without throwing.
                while (watch.ElapsedMilliseconds < timeout)
                {
                    AddressClaimMsg? msg = addressClaimEvent.Wait(500);

                    if (msg != null)
                    {
                        //If there was an address claim and it is coming from this device, set the address


                        if (msg.Name == Name)
                        {
                            // A later claim from this device replaces the address, so the last
                            // claim seen inside the window wins.
                            DeviceAddress = msg.SA;
                        }
                        else if (DeviceAddress == msg.SA)
                        {
                            //If the address claim is a conflict, reset the address to unaddressed and try again.
                            DeviceAddress = J1939ControllerApplication.NullAddress;

                        }
                    }
                    else
                    {
                        if (DeviceAddress != J1939ControllerApplication.NullAddress)
                        {
                            Log(LogLevel.Debug, $"{DateTime.Now.ToString("HH:mm:ss.ffff")} Address claim finished for device {this.Name.Value:X}.");
                            break;
                        }
                    }
                }
                watch.Stop();
                this.ControllerApplication.DisableAddressClaimMsg(Name);
                Log(LogLevel.Trace, "address claim complete");
            }
        }

        /// <summary>
        /// Get the version of the firmware, bootloader and project. 
        /// Return array of string. If an element is null, the device did not answer this request.
        /// </summary>
        /// <returns> string[] = {"F:XX.XX.XX",
        ///						  "B:X.X.X",
        ///						  "P:X.X.X"}
        /// </returns>
        public string[] GetVersion()
        {
            try
            {
                byte[] data = this.ControllerApplication.PGNRequest(SoftwareIdPGN, this.Name);
                // Bytes are read as ASCII; the '*' separators split the reply into its tagged
                // fields, and a trailing '*' yields an empty last element.
                return Encoding.ASCII.GetString(data).Split('*');
            }
            catch (Exception)
            {
                Log(LogLevel.Debug, $"unable to retrieve version info for {this.Name}");
                // Any failure yields fixed placeholders that keep the "X:value" shape, so the
                // constructor's Split(":")[1] still finds a value ("??").
                return ["F:??", "B:??", "P:??"];
            }
        }

        /// <summary>
        /// Restart the touch encoder
        /// </summary>
        /// <param name="timeout">timeout in milliseconds, 400 when null</param>
        /// <exception cref="System.TimeoutException"></exception>
        public void Restart(double? timeout)
        {
            timeout ??= 400;

            Log(LogLevel.Information, "restart");

            // The target address is read before sending; if the device is unaddressed the frame
            // goes to the null address.
            RestartFrame cmd = new(ControllerApplication.ControllerApplicationAddress, this.Address);

            this.ControllerApplication.SendMsg(this.Name, cmd.CanID, cmd.Data, 100);

            // The acknowledgement for a restart is recognised by the config PGN together with the
            // restart command; the checker is built before the send so its address matches the one
            // the command went to.
            var hasRestarted = AckMsg.GetChecker(this.Address, ConfigPGN, (byte)ConfigCommands.Restart);
            if (this.ControllerApplication.RecevMsgWithFormat(this.Name, hasRestarted, (double)timeout) == null)
            {
                throw new System.TimeoutException("Did not received Restart Ack message.");
            }

            // After the ack the device drops off the bus and reclaims an address, so the restart
            // is only complete once that claim is seen, for up to 10 s.
            this.WaitForAddressClaim();
            Log(LogLevel.Information, "End restart");
        }

        /// <summary>
        /// Command a new screen to be displayed on the TE screen
        /// </summary>
        /// <param name="screenNumber">Number from 0 to 255</param>
        /// <param name="timeout">timeout in milliseconds, 100 when null</param>
        public void SetScreen(int screenNumber, double? timeout)
        {
            // The screen number travels as one byte, so values outside 0 to 255 are rejected
            // before the narrowing cast.
            if (screenNumber > 255 || screenNumber < 0)
            {
                throw new System.IndexOutOfRangeException($"screen Number {screenNumber} is out of range.");
            }

            // The timeout is defaulted but not used afterwards; the send always uses 100 ms and no
            // acknowledgement is awaited.
            timeout ??= 100;

            Log(LogLevel.Information, "set screen");

            ScreenFrame cmd = new(this.ControllerApplication.ControllerApplicationAddress, this.Address, (byte)screenNumber);

            this.ControllerApplication.SendMsg(this.Name, cmd.CanID, cmd.Data, 100);
        }

        /// <summary>
        /// Update the Touch Encoder with a tepkg or zip file
        /// </summary>
        /// <param name="path">path to .tepkg or .zip file</param>
        /// <param name="progressReport">Callback to track the progress</param>
        /// <param name="cancelToken">Token to cancel the update</param>
        /// <exception cref="TouchEncoderException">touch encoder update failure</exception>
        /// <exception cref="UnexpectedMessageException">touch encoder unexpected messages</exception>
        public void Update(string path, IProgress<ILiveUpdateStatus>? progressReport = null, CancellationToken cancelToken = default)
        {
            Log(LogLevel.Information, "Update");

            string extension = Path.GetExtension(path);

            PGN transportPGN = TransportPGN;

            // Only the extension picks the component: ".zip" is a project, anything else that
            // passes the extension check is a package.
            UpdateComponent Component = extension == ".zip" ? UpdateComponent.Project : UpdateComponent.Package;

            byte[] data = readDataWithAcceptableExtentions(path, extension);

            // Order matters: the device must accept the live update request, carrying the total
            // length, before the data transfer starts, and the update phase reads status only
            // after the upload ends.
            this.initLiveUpdateRequest(Component, transportPGN, data);

            this.uploadPhase(Component, data, transportPGN, progressReport, cancelToken);

            List<(UpdateComponent, ComponentStatusCode)> componentResults = new List<(UpdateComponent, ComponentStatusCode)>();
            //parse all of the status
            UpdateStatus updateStatus = this.updatePhase(Component, transportPGN, in componentResults, progressReport, 2000);

            if (progressReport != null)
            {
                progressReport.Report(new EndPhaseStatus(updateStatus, componentResults));
            }


            // Only UpdateRestart triggers a restart here; UpdateSuccess and UpdateUpToDate end
            // without one.
            if (updateStatus == UpdateStatus.UpdateRestart)
            {
                this.Restart(1000);
            }
            Log(LogLevel.Information, $"End Update");
        }

        private void uploadPhase(UpdateComponent Component, byte[] data, PGN transportPGN, IProgress<ILiveUpdateStatus>? progressReport = null, CancellationToken cancelToken = default)
        {
            Log(LogLevel.Information, "Start Upload Phase");

            //set call back for communication driver
            Action<uint> callBack = (uint progress) =>
            {
                progressReport?.Report(new UploadPhaseStatus(progress));
            };

            //send chunk of data
            var isDownLoadStatusMsg = DownloadStatusMsg.GetChecker(this.Address, ControllerApplication.ControllerApplicationAddress, transportPGN);
            try
            {
                this.ControllerApplication.SendLargeDataChunk(this.Name, transportPGN, data, callBack, cancelToken);
            }
            catch (UnexpectedMessageException ex)
            {
                // A download status arriving mid-transfer means the device stopped the upload, so
                // it is reported with its status. Any other unexpected message ends the upload as
                // it is.
                if (isDownLoadStatusMsg.CheckFormat(ex.Msg))
                {
                    DownloadStatusMsg interruptStatusMsg = new DownloadStatusMsg(ex.Msg);
                    throw new TouchEncoderException(this, $" Download phase unexpectedly terminated. Download Status:  {interruptStatusMsg.DownloadStatus}.");
                }
                throw;
            }
            /*
* after uploading check the status
*/

            var aJ1939Msg = ControllerApplication.RecevMsg(this.Name, 1000);

            if (aJ1939Msg == null)
                throw new System.TimeoutException("Did not receive Download Status message.");


            if (!isDownLoadStatusMsg.CheckFormat(aJ1939Msg))
                throw new UnexpectedMessageException(aJ1939Msg);

            DownloadStatusMsg downloadStatusMsg = new DownloadStatusMsg(aJ1939Msg);

            if (downloadStatusMsg.DownloadStatus != DownloadStatus.NoError)
            {
                throw new System.Exception($"Download has failed. Download Status: {downloadStatusMsg.DownloadStatus}.");
            }
            Log(LogLevel.Information, "End Upload Phase");

        }

        private UpdateStatus updatePhase(UpdateComponent component, PGN transportPGN, in List<(UpdateComponent, ComponentStatusCode)> componentStatusList, IProgress<ILiveUpdateStatus>? progressReport = null, uint timeout = 2000)
        {
            Log(LogLevel.Information, "Start Update Phase");

            Action<uint, UpdateComponent> updateCallback = (uint progress, UpdateComponent Component) =>
            {
                progressReport?.Report(new UpdatePhaseStatus(progress, Component));
            };

            UpdateStatus updateStatus = UpdateStatus.UpdateOngoing;

            var isUpdateStatus = UpdateStatusMsg.GetChecker(this.Address, ControllerApplication.ControllerApplicationAddress, transportPGN);
            var isComponentStatus = ComponentStatusMsg.GetChecker(this.Address, ControllerApplication.ControllerApplicationAddress, transportPGN);

            // The loop runs until a terminal update status arrives. Each message resets the
            // per-message timeout, so the total time has no limit while the device keeps talking.
            while (true)
            {
                //Receive Message from Touch Encoder
                var aJ1939Msg = ControllerApplication.RecevMsg(this.Name, timeout);

                //if nothing is received, send Time out
                if (aJ1939Msg == null)
                    throw new System.TimeoutException($"Did not receive a new message within {timeout} milliseconds.");

                //Check if the message is of the right PGN and source and destination address.
                if (isUpdateStatus.CheckFormat(aJ1939Msg))
                {
                    UpdateStatusMsg updateStatusMsg = new UpdateStatusMsg(aJ1939Msg);
                    if (updateStatusMsg.UpdateStatus == UpdateStatus.UpdateFailure || updateStatusMsg.UpdateStatus == UpdateStatus.ComponentFailure)
                    {
                        throw new TouchEncoderException(this, $"Update Failure: Status code: {updateStatusMsg.UpdateStatus}.");
                    }

                    // update success means the update was completed and a reboot is needed.
                    // update up to date means the update was completed and a reboot is not needed.
                    if (updateStatusMsg.UpdateStatus == UpdateStatus.UpdateSuccess || updateStatusMsg.UpdateStatus == UpdateStatus.UpdateRestart || updateStatusMsg.UpdateStatus == UpdateStatus.UpdateUpToDate) //end case in normal behavior
                    {
                        updateStatus = updateStatusMsg.UpdateStatus;
                        break;
                    }

                    //ongoing is an update status of updating phase
                    continue; // wait for other messages
                }

                //Check if the message is a Component Status Message
                if (isComponentStatus.CheckFormat(aJ1939Msg))
                {
                    ComponentStatusMsg statusMsg = new(aJ1939Msg);

                    // The component type is checked only for project updates, since a package can
                    // report several component types.
                    if (component == UpdateComponent.Project && statusMsg.ComponentType != component)
                    {
                        throw new TouchEncoderException(this, $" Updating the wrong component. Expected: {component} Actual: {statusMsg.ComponentType}.");
                    }

                    if (statusMsg.ComponentStatus == ComponentStatus.Progress)
                    {
                        if (statusMsg.progress == null)
                        {
                            throw new System.ArgumentException("Progress is null.");
                        }

                        if (updateCallback != null)
                        {
                            // Progress is reported on the thread pool so a slow callback cannot
                            // delay reading the next bus message; reports may therefore arrive out
                            // of order.
                            _ = Task.Run(() => { updateCallback.Invoke((uint)statusMsg.progress, statusMsg.ComponentType); });
                        }

                    }
                    else if (statusMsg.ComponentStatus == ComponentStatus.End)
                    {
                        if (statusMsg.ComponentStatusCode == null)
                        {
                            throw new TouchEncoderException(this, "Status msg does not contain status code.");
                        }
                        else if (statusMsg.ComponentStatusCode != ComponentStatusCode.OK && statusMsg.ComponentStatusCode != ComponentStatusCode.UpToDate)
                        {
                            throw new TouchEncoderException(this, $"Update failure. Status code: {statusMsg.ComponentStatusCode}.");
                        }

                        // Only successful component ends are recorded; any failure code has
                        // already thrown above.
                        componentStatusList.Add((statusMsg.ComponentType, (ComponentStatusCode)statusMsg.ComponentStatusCode));
                    }
                    continue;
                }

                //if the message is not component or update status message then send an unexpected message exception.
                throw new UnexpectedMessageException(aJ1939Msg);
            }
            Log(LogLevel.Information, "End Update Phase");

            return updateStatus;
        }

        /// <summary>
        /// check if the file has the right extension
        /// read the file and return a byte array
        /// </summary>
        /// <param name="path"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">When additional file type besides .tepkg and.zip</exception>
        private byte[] readDataWithAcceptableExtentions(string path, string extension)
        {
            if (extension != ".zip" && extension != ".tepkg")
            {
                throw new ArgumentException(path + " : Invalid file extension. Expected: .zip, .tepkg  Actual : " + extension);
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Send an Live Update Request to the Touch Encoder
        /// </summary>
        /// <param name="componentType">enum Component CluId, MainDisplay, or Project</param>
        /// <param name="transportPGN">Transport PGN.
        /// If the Component type is project, make sure to use PGN with priority 0 so that the message can be processed faster by the touch encoder and avoids a CTS timeout. </param>
        /// <param name="data">byte[] data to send to the Touch Encoder</param>
        /// <returns></returns>
        /// <exception cref="TouchEncoderException">Touch encoder communication errors</exception>
        /// <exception cref="UnexpectedMessageException">Touch Encoder Communication Errors</exception>
        private void initLiveUpdateRequest(UpdateComponent componentType, PGN transportPGN, byte[] data)
        {
            LiveUpdateFrame cmd = new LiveUpdateFrame(ControllerApplication.ControllerApplicationAddress, Address,
                componentType, (uint)data.Length, transportPGN);

            // Acceptance of a live update is recognised by the live update command on the config
            // PGN; a reply must arrive within 100 ms.
            var isAckCode = AckMsg.GetChecker(this.Address, ConfigPGN, (byte)ConfigCommands.LiveUpdate);

            this.ControllerApplication.SendMsg(Name, cmd.CanID, cmd.Data, 100);

            var aJ1939Msg = ControllerApplication.RecevMsgWithFormat(this.Name, isAckCode, 100);

            if (aJ1939Msg == null) throw new System.TimeoutException("Did not receive Live Update Status message.");

            AckMsg ackMsg = new AckMsg(aJ1939Msg);
            if (ackMsg.AckCode != AckCode.PositiveAck)
            {
                throw new TouchEncoderException(this, $"Did not accept the Live data transfer. Ack code: {ackMsg.AckCode}");
            }
        }

    }
}
