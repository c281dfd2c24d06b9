/*
 * Drives an over-the-air firmware update of a BLE peripheral. StartFirmwareUpdate downloads a zip
 * package to local storage, may ask a connected device to switch into DFU mode, and then scans for
 * a device whose name marks it as a DFU target. When bleDiscovered sees such a device it stops the
 * scan and calls StartFirmwareUpload, which reads the application image named in the package's
 * index.dat and hands it to Update. Update runs UpdateAsync on a background task, which connects,
 * finds the DFU service, reads its revision, starts the bootloader, then sends parameters, streams
 * the image, validates it and activates it, raising Progress events along the way. The static
 * INPROGRESS and FirmwarePath fields and the updateThread field carry state between these steps.
 * CompletedPrivate ends a run by clearing the flag, detaching the adapter handlers and raising
 * Completed.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using PCLStorage;
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;   // Add Support For async/await
using System.Threading;         // For AutoResetEvent
using Serilog;
using LorroLio;
using LorroLio.Helpers;
using Newtonsoft.Json.Linq;

namespace NordicDFU
{
    /// <summary>
    /// The in-progress flag and the firmware path are static, so all instances share them;
    /// StartFirmwareUpdate refuses to begin while the shared flag is set. The updateThread field is
    /// per instance.
    /// </summary>
    public class DfuController
    {
        /// <summary>
        /// Set by StartFirmwareUpdate and cleared only in CompletedPrivate. While it is true,
        /// further StartFirmwareUpdate calls return at once, including the ones bleDiscovered makes
        /// when it sees the paired device during the scan.
        /// </summary>
        static bool INPROGRESS = false;
        public static bool InProgress => INPROGRESS;
        /// <summary>
        /// Local path of the downloaded firmware zip. StartFirmwareUpdate writes it and
        /// StartFirmwareUpload reads it; StartFirmwareUpload throws while it is still empty.
        /// </summary>
        static string FirmwarePath = "";
        const int connectTimeout = 5000;                      // Connection timeout (in ms)
        const int disconnectTimeout = 5000;                   // Disconnect timeout (in ms)
        const int serviceDiscoverTimeout = 10000;             // Time (in ms) to wait during service discovery
        const int notificationChangeTimeout = 3000;           // Time (in ms) to wait for the change notification descriptor be written
        const int readDataTimeout = 3000;                     // Time (in ms) to wait for read data response
        const int writeDataTimeout = 3000;                    // Time (in ms) to wait for write data response
        /// <summary>
        /// Connect also uses this as its limit when waiting for the DeviceConnected event.
        /// </summary>
        const int startDfuTimeout = 8000;                     // Time (in ms) to wait until device enters bootloader
        const int startDfuNextAttemptDelay = 1000;            // Time (in ms) to wait before next start DFU attempt
        const int connectNextAttemptDelay = 1000;             // Time (in ms) to wait before next connect attempt
        const int initializeDfuParametersTimeout = 6000;      // Time (in ms) to wait for response of initialize DFU parameters
        const int packetReceiptNotificationTimeout = 2000;    // Time (in ms) to wait for packet receipt notification from device during transmission
        const int receiveFirmwareResponseTimeout = 2000;      // Time (in ms) to wait for transmit firmware image response from device
        const int validateFirmwareTimeout = 5000;             // Time (in ms) to wait for firmware image validation response from device
        const int activateImageAndResetTimeout = 5000;        // Time (in ms) to wait for activate image and reset response from device
        const int TransmitFirmwareProgressEventInterval = 200;// Interval (in bytes) to raise transfer firmware progress event
        /// <summary>
        /// Each write to the packet characteristic carries at most this many bytes, so a 45-byte
        /// image goes out as writes of 20, 20 and 5 bytes.
        /// </summary>
        const int TransmitFirmwarePacketSize = 20;            // BLE characteristic data size to transmit
        /// <summary>
        /// Non-null from the moment Update creates its task until that task's finally block clears
        /// it. While it is set, Update ignores new calls and StartFirmwareUpdate ends the run with
        /// InvalidState.
        /// </summary>
        Task updateThread;

        // DFU Opcodes
        const byte opCodeStartDfu = 0x01;
        const byte opCodeInitializeDfuParameters = 0x02;
        const byte opCodeReceiveFirmwareImage = 0x03;
        const byte opCodeValidateFirmware = 0x04;
        const byte opCodeActivateImageAndReset = 0x05;
        const byte opCodePacketReceiptNotificationRequest = 0x08;

        /// <summary>
        /// A notification on the control point that answers a request starts with 0x10 (16),
        /// followed by the request's opcode and a response value. A packet receipt notification
        /// starts with 0x11 (17).
        /// </summary>
        const byte opCodeResponseCode = 0x10;
        const byte opCodePacketReceiptNotification = 0x11;

        // DFU Response Values
        const byte responseValueSuccess = 0x01;
        /// <summary>
        /// These values appear in byte 2 of a 0x10 notification. StartDFU and ValidateFirmware
        /// require Success, and ValidateFirmware turns CrcError into its own failure.
        /// </summary>
        const byte responseValueInvalidState = 0x02;
        const byte responseValueNotSupported = 0x03;
        const byte responseValueDataSizeExceedsLimit = 0x04;
        const byte responseValueCrcError = 0x05;
        const byte responseValueOperationFailed = 0x06;

        /// <summary>
        /// Progress carries a DfuStatus and, during transmission, the byte offset and total length.
        /// Completed is raised through CompletedPrivate with the final DfuFailure, which is None
        /// when UpdateAsync succeeds.
        /// </summary>
        public event EventHandler<DfuProgressEventArgs> Progress;
        public event EventHandler<DfuCompletedEventArgs> Completed;
        /// <summary>
        /// Both come from the plugin's shared instance, so handlers attached here sit on the same
        /// adapter that Connect, StartDFU and the other helpers reach through
        /// CrossBluetoothLE.Current.
        /// </summary>
        IBluetoothLE _bluetooth = CrossBluetoothLE.Current;
        IAdapter _bleAdapter = CrossBluetoothLE.Current.Adapter;
        /// <summary>
        /// Attached to DeviceConnected alongside bleDiscovered and detached in CompletedPrivate. It
        /// takes no action.
        /// </summary>
        public void bleConnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
        }
        /// <summary>
        /// Runs for every device the scan reports. A device with the paired name calls
        /// StartFirmwareUpdate again, which returns at once while a run is in progress. A device
        /// whose name contains "DfuTarg" or starts with "NorderioDfu" ends the search: the handler
        /// detaches itself, stops the scan and starts the upload to that device. Any exception ends
        /// the run through CompletedPrivate with DfuFailure.Exception.
        /// </summary>
        public async void bleDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            try
            {
                if (e.Device.Name == Settings.PairedExternalDeviceName)
                {
                    StartFirmwareUpdate(e.Device.Id);
                }

                // The null check comes first, so devices that report no name are passed over
                // instead of throwing from Contains.
                if (e.Device.Name != null && (e.Device.Name.Contains("DfuTarg") || e.Device.Name.StartsWith("NorderioDfu")))
                {
                    // Detaching before the await keeps a second matching report, arriving while
                    // the scan is being stopped, from starting another upload.
                    _bleAdapter.DeviceDiscovered -= bleDiscovered;
                    if (Progress != null)
                    {
                        Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.DfuTargetFound));
                    }
                    if (_bleAdapter.IsScanning)
                    {
                        // A failure to stop scanning is only logged, and the upload still starts.
                        try
                        {
                            await _bleAdapter.StopScanningForDevicesAsync();
                        }
                        catch
                        {
                            Log.Debug("DfuController Cannot Stop Scanning");
                        }
                    }
                    // StartFirmwareUpload is async void, so this call returns at that method's
                    // first await. Errors inside that method's try block end the run through its
                    // own call to CompletedPrivate rather than through the catch here.
                    StartFirmwareUpload(e.Device);
                }
            }
            catch (Exception)
            {
                CompletedPrivate(this, new DfuCompletedEventArgs(DfuFailure.Exception));
            }
        }

        /// <summary>
        /// Entry point for an update. It sets the shared flag and downloads the package. If
        /// deviceId is not Guid.Empty, it then tries to put that device into DFU mode by writing
        /// 0x01, 0x04 to a trigger characteristic, using the dongle NorderioExternalDeviceManager
        /// already holds if there is one. A failure in that step is reported as
        /// NorderioDeviceNotFound but does not stop the run. The method then attaches the adapter
        /// handlers and starts a 25-second scan, leaving the rest to bleDiscovered. Any other
        /// exception, including a failed download, ends the run with DfuFailure.Exception.
        /// </summary>
        public async void StartFirmwareUpdate(Guid deviceId)
        {
            // Returning here leaves the running update untouched, and this call raises no
            // Completed event.
            if (INPROGRESS)
            {
                return;
            }
            INPROGRESS = true;
            try
            {
                // The path goes into the static field so that StartFirmwareUpload, reached later
                // through bleDiscovered, can open the package.
                FirmwarePath = await DownloadFirmwareFromServer();
                if (Progress != null)
                {
                    Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.StartingUpgrade));
                }
                // A task started by an earlier Update is still running, so the run ends with
                // InvalidState. CompletedPrivate also clears the flag set above.
                if (updateThread != null)
                {
                    CompletedPrivate(this, new DfuCompletedEventArgs(DfuFailure.InvalidState));
                    return;
                }

                Log.Debug("DfuController StartFirmwareUpdate Called");

                // The token cancels after 20 seconds and is passed only to the connect call below.
                var cancellationTokenSource = new System.Threading.CancellationTokenSource(new TimeSpan(0, 0, 20)); //20 second connect timeout

                if (deviceId != Guid.Empty)
                {
                    try
                    {

                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ConnectingToNorderioDevice));
                        }
                        NorderioExternalDeviceManager ext = NorderioExternalDeviceManager.Instance;
                        IDevice _norderioDevice = null;
                        // Reuses the dongle connection the manager already holds instead of
                        // opening a second one to the same device.
                        if (ext.CurrDongle != null)
                        {
                            Log.Debug("DfuController StartFirmwareUpdate Already connected");
                            _norderioDevice = ext.CurrDongle;
                        }
                        else
                        {
                            Log.Debug("DfuController StartFirmwareUpdate  Attempt connection");
                            // If the 20-second token fires first, this call throws into the catch
                            // below, which reports NorderioDeviceNotFound.
                            _norderioDevice = await _bleAdapter.ConnectToKnownDeviceAsync(deviceId, default(ConnectParameters), cancellationTokenSource.Token);
                        }
                        
                        // The service and the trigger characteristic are looked up by fixed UUIDs.
                        // If the service is absent, nothing is written and execution moves
                        // straight on to scanning.
                        var NorderioService = await _norderioDevice.GetServiceAsync(Guid.Parse("00001530-1212-efde-1523-785feabcd123".ToLower()));

                        if (NorderioService != null)
                        {
                            ICharacteristic dfuTriggerCharacteristic = await NorderioService.GetCharacteristicAsync(Guid.Parse("00001532-1212-efde-1523-785feabcd123".ToLower()));

                            Log.Debug("DfuController StartFirmwareUpdate Trigger DFU Mode");
                            if (Progress != null)
                            {
                                Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.SetDeviceDfuMode));
                            }
                            // WriteData is called with no retries, so a failed write throws into
                            // the catch below on the first error.
                            await WriteData(dfuTriggerCharacteristic, new byte[] { 0x01, 0x04 }, true);

                        }
                    }

                    catch (Exception ex)
                    {
                        // This is only reported and logged; the scan below runs after it as well.
                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.NorderioDeviceNotFound));
                        }
                        Log.Debug("DfuController Connection Exception: " + ex.Message);
                    }
                }

                // Handlers are attached before scanning starts so the first reports reach
                // bleDiscovered. CompletedPrivate removes both, and bleDiscovered removes its own
                // as soon as it finds a target.
                _bleAdapter.DeviceConnected += bleConnected;
                _bleAdapter.DeviceDiscovered += bleDiscovered;

                if (Progress != null)
                {
                    Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ScanningForDfuTarget));
                }

                _bleAdapter.ScanTimeout = 25000;  // Do a 25 second Scan
                await _bleAdapter.StartScanningForDevicesAsync();
            }
            catch (Exception)
            {
                CompletedPrivate(this, new DfuCompletedEventArgs(DfuFailure.Exception));

            }


        }

        /// <summary>
        /// Common end of a run. It clears the shared flag so StartFirmwareUpdate can run again,
        /// detaches both adapter handlers so a later scan does not reach this instance, and raises
        /// Completed with the given sender and arguments.
        /// </summary>
        private void CompletedPrivate(object arg1, DfuCompletedEventArgs arg2)
        {
            INPROGRESS = false;
            _bleAdapter.DeviceConnected -= bleConnected;
            _bleAdapter.DeviceDiscovered -= bleDiscovered;
            if (Completed != null)
            {
                Completed(arg1, arg2);
            }
        }

        /// <summary>
        /// Fetches the firmware package over HTTP into a uniquely named .zip file in the local
        /// "Firmware" folder and returns the file's path. Before returning, it reopens the archive
        /// and deserializes index.dat. A body that is not a zip, lacks index.dat or holds malformed
        /// JSON therefore throws here instead of during the upload. Errors are logged and rethrown
        /// to StartFirmwareUpdate.
        /// </summary>
        private async Task<string> DownloadFirmwareFromServer()
        {
            if (Progress != null)
            {
                Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.DownloadingFirmware));
            }
            // Settings.ServerUrl is given the default address and returns the URL that is
            // requested.
            string url = Settings.ServerUrl("https://portal.example/MobileApi/DownloadDongleFirmware");
            try
            {
                Log.Debug("DfuController StartFirmwareUpload  Start FW download");
                var pullLocation = new Uri(url);

                var fwClient = new HttpClient();

                // A new GUID per download keeps this package from colliding with files from other
                // runs; ReplaceExisting covers any repeat of the name.
                string filename = "Firmware-" + Guid.NewGuid().ToString();
                var localStorage = PCLStorage.FileSystem.Current.LocalStorage;
                var folder = await localStorage.CreateFolderAsync("Firmware", CreationCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync(filename + ".zip", CreationCollisionOption.ReplaceExisting);



                // The whole response body is held in memory and written in one call. The write
                // handle is closed before the file is reopened for reading below.
                using (var fileHandler = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                {
                    var response = await fwClient.GetAsync(pullLocation);
                    byte[] pulledFile = await response.Content.ReadAsByteArrayAsync();

                    await fileHandler.WriteAsync(pulledFile, 0, pulledFile.Length);
                }
                using (var fileStream = await file.OpenAsync(PCLStorage.FileAccess.Read))
                {

                    ZipArchive archive = new ZipArchive(fileStream);
                    // Only an entry whose full name is exactly index.dat, at the root of the
                    // archive, matches.
                    var indexfile = archive.Entries.Where(x => x.FullName == "index.dat").FirstOrDefault();
                    if (indexfile == null)
                    {
                        throw new Exception("Index Not Found");
                    }
                    using (Stream stream = indexfile.Open())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            using (JsonTextReader jsonReader = new JsonTextReader(reader))
                            {
                                JsonSerializer Serializer = new JsonSerializer();
                                Serializer.Deserialize(jsonReader);
                            }
                        }
                    }


                }

                return file.Path;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error downloading firmware");
                throw ex;
            }


        }

        /// <summary>
        /// Reads the package saved by DownloadFirmwareFromServer, finds the application image named
        /// in index.dat and passes it to Update for the given device. Before the image is read, the
        /// index's BuildId is sent to the backend as a dongle activity message. Only the
        /// application slot is filled; the softdevice and bootloader are passed as null. The zip
        /// file is deleted in the finally block whether or not the hand-off succeeded.
        /// </summary>
        public async void StartFirmwareUpload(IDevice device)
        {
            Log.Debug("DfuController StartFirmwareUpload  Called");
            // A path exists only after StartFirmwareUpdate has finished its download.
            if (string.IsNullOrEmpty(FirmwarePath))
            {
                Log.Debug("DfuController StartFirmwareUpload exiting due to no firmware downloaded yet");
                throw new Exception("NoFirmwareImage");
            }

            IFile file = null;
            try
            {
                file = await FileSystem.Current.GetFileFromPathAsync(FirmwarePath);

                // dynamic lets BuildId and ApplicationHexFile be read by name from the
                // deserialized JSON. A missing or unconvertible field throws, which ends the run
                // through the catch below.
                dynamic easyParsedData;
                using (Stream fileHandler = await file.OpenAsync(PCLStorage.FileAccess.Read))
                {

                    ZipArchive archive = new ZipArchive(fileHandler);
                    var indexfile = archive.Entries.Where(x => x.FullName == "index.dat").FirstOrDefault();
                    if (indexfile == null)
                    {
                        throw new Exception("Index Not Found");
                    }

                    using (Stream stream = indexfile.Open())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            using (JsonTextReader jsonReader = new JsonTextReader(reader))
                            {
                                JsonSerializer Serializer = new JsonSerializer();
                                easyParsedData = Serializer.Deserialize(jsonReader);
                            }
                        }
                    }
                    Log.Debug("DfuController StartFirmwareUpload  FW Download finished");
                    Dictionary<string, string> attributes = new Dictionary<string, string>();
                    attributes.Add("StartFirmwareUpgrade", easyParsedData.BuildId.ToString());
                    // The dictionary's single key marks the start of an upgrade, and its value is
                    // the package BuildId.
                    DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, attributes);
                    string applicationHexFileName = easyParsedData.ApplicationHexFile;

                    // The image entry must match, by its exact full name, the string stored in
                    // index.dat's ApplicationHexFile field.
                    ZipArchiveEntry fileImage = archive.Entries.Where(x => x.FullName == applicationHexFileName).FirstOrDefault();

                    if (fileImage == null)
                    {
                        throw new Exception("Image Not Found");
                    }
                    using (Stream stream = fileImage.Open())
                    {
                        if (stream != null)
                        {

                            Log.Debug("DfuController StartFirmwareUpload  Trigger FW Update");

                            // The read loops because Stream.Read may return fewer bytes than
                            // requested. It stops early at the end of the stream, leaving any
                            // unfilled tail of the buffer as zeros.
                            byte[] buffer = new byte[fileImage.Length];
                            int bytesRead = 0;
                            while (bytesRead < buffer.Length)
                            {
                                int count = stream.Read(buffer, bytesRead, buffer.Length - bytesRead);
                                if (count <= 0)
                                {
                                    break;
                                }
                                bytesRead += count;
                            }
                            // The entry bytes are wrapped in DfuFirmwareImage, and its Data is
                            // what goes out as the application image. Update pads that image to a
                            // multiple of four bytes.
                            DfuFirmwareImage imageFileData = new DfuFirmwareImage(buffer);
                            DfuOptions options = new DfuOptions();
                            // Update starts a background task and returns immediately. The finally
                            // block below may therefore run while the transfer is still going, but
                            // the image is already in memory by then.
                            Update(device, null, null, imageFileData.Data, options);

                        }
                    }



                }
            }
            catch (Exception ex)
            {
                CompletedPrivate(this, new DfuCompletedEventArgs(DfuFailure.Exception));
            }
            finally
            {
                if (file != null)
                {
                    await file.DeleteAsync();
                }

            }

        }

        /// <summary>
        /// Opens a connection, then waits up to startDfuTimeout (8000 ms) for the adapter's
        /// DeviceConnected event. The wait runs on a dedicated long-running task so the caller's
        /// thread is not blocked. The handler is attached before ConnectToDeviceAsync, so an event
        /// raised during that call still sets the AutoResetEvent. The handler does not check which
        /// device connected. A timeout throws MissingAcknowledged, which UpdateAsync counts as a
        /// failed connect attempt. The handler is detached in every case.
        /// </summary>
        private async Task Connect(IDevice peripheral)
        {
            var connectionEvent = new AutoResetEvent(false);
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs> connectionHandler = (sender, e) =>
            {
                connectionEvent.Set();
            };

            Log.Debug("DfuController Connect device...");

            IBluetoothLE ble = CrossBluetoothLE.Current;
            ble.Adapter.DeviceConnected += connectionHandler;

            try
            {
                await ble.Adapter.ConnectToDeviceAsync(peripheral);

                // WaitAny over a single handle returns 0 when the event fires or WaitTimeout when
                // 8000 ms pass first.
                int index = await Task.Factory.StartNew(() => WaitHandle.WaitAny(new WaitHandle[] { connectionEvent }, startDfuTimeout),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (index == WaitHandle.WaitTimeout)
                {
                    Log.Debug("DfuController Start DFU not acknowledged!");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
                if (index == 0 /*connectionEventHandler*/)
                {
                    Log.Debug("DfuController Connection established.");
                }
            }
            finally
            {
                ble.Adapter.DeviceConnected -= connectionHandler;
            }
            Log.Debug("DfuController Connected");
        }

        /// <summary>
        /// Disconnects only when the adapter lists the peripheral among its connected devices.
        /// Calling it for a device that has already dropped does nothing.
        /// </summary>
        private static async Task Disconnect(IDevice peripheral)
        {
            IBluetoothLE ble = CrossBluetoothLE.Current;
            if (ble.Adapter.ConnectedDevices.IndexOf(peripheral) >= 0)
            {
                Log.Debug("DfuController Disconnect device...");
                await ble.Adapter.DisconnectDeviceAsync(peripheral);
                Log.Debug("DfuController Disconnected");
            }
        }

        /// <summary>
        /// Reads the characteristic's value, repeating after an exception until retries extra
        /// attempts have also failed. With the default of 0, the first exception is rethrown; with
        /// retries 2, up to three reads are made. The loop ends once a non-null value is read, and
        /// that value is logged as hex when logging is enabled.
        /// </summary>
        private static async Task<byte[]> ReadData(ICharacteristic characteristic, bool logEnable = true, int retries = 0)
        {
            byte[] data = null;
            int retry = 0;
            do
            {
                if (logEnable)
                {
                    if (retry == 0)
                    {
                        Log.Debug("DfuController Read data... ");
                    }
                    else
                    {
                        Log.Debug("DfuController Read data... Retry #{0}", retry);
                    }
                }
                try
                {
                    data = await characteristic.ReadAsync();
                }
                catch (Exception)
                {
                    if (retry >= retries)
                    {
                        throw;
                    }
                    retry++;
                }
            } while (data == null);
            if (logEnable)
            {
                Log.Debug("DfuController Data read ({0})", BitConverter.ToString(data));
            }
            return data;
        }

        /// <summary>
        /// Uses the same retry scheme as ReadData: retries counts the extra attempts after
        /// exceptions. With retries 2, up to three writes are made and the third failure is
        /// rethrown. TransmitFirmwareData passes logEnable false for every firmware packet, so
        /// those writes are not logged.
        /// </summary>
        private static async Task WriteData(ICharacteristic characteristic, byte[] data, bool logEnable = true, int retries = 0)
        {
            int retry = 0;
            bool dataWritten = false;
            do
            {
                try
                {
                    if (logEnable)
                    {
                        if (retry == 0)
                        {
                            Log.Debug("DfuController Write char " + characteristic.Id + " data... ({0})", BitConverter.ToString(data));
                        }
                        else
                        {
                            Log.Debug("DfuController Write " + characteristic.Id + " data... ({0}) Retry #{1}", BitConverter.ToString(data), retry);
                        }
                    }
                    await characteristic.WriteAsync(data);
                    dataWritten = true;
                }
                catch (Exception)
                {
                    if (retry >= retries)
                    {
                        throw;
                    }

                    retry++;
                }
            } while (!dataWritten);

            if (logEnable)
            {
                Log.Debug("DfuController Data written");
            }
        }
        /// <summary>
        /// Start handshake used by UpdateAsync for revisions other than 0, 1 and 4. It listens on
        /// the control point for a 0x10,0x01 response and writes StartDfu with the image-type
        /// bitmask. It then writes the three image sizes to the packet characteristic and waits up
        /// to 8000 ms for either the response or a disconnect. A timeout or a disconnect throws
        /// MissingAcknowledged, and a non-success value throws InvalidResponse; UpdateAsync allows
        /// up to three attempts. All handlers are attached before the first write so an early reply
        /// is not missed, and they are removed in finally.
        /// </summary>
        async Task StartDFU(IDevice peripheral, ICharacteristic dfuCharacteristicPacket, ICharacteristic dfuCharacteristicControlPoint, byte[] softdevice, byte[] bootloader, byte[] application)
        {
            byte responseValue = 0;
            var responseReceivedEvent = new AutoResetEvent(false);
            var disconnectedEvent = new AutoResetEvent(false);
            // Runs on the plugin's notification callback. responseValue is stored before Set, so
            // the waiting code reads the value that released it.
            EventHandler<Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs> notificationReceivedHandler = (sender, e) =>
            {
                var data = e.Characteristic.Value;
                if (data == null)
                {
                    return;
                }
                // Example: Receive startDFU OpCode response. Content: {16, 1, responseValue}
                if (data.Length >= 3 && data[0] == opCodeResponseCode && data[1] == opCodeStartDfu)
                {
                    responseValue = data[2];
                    Log.Debug("DfuController Start DFU response ({0})", responseValue);
                    responseReceivedEvent.Set();
                }
            };

            // There are two handlers because a lost connection and a disconnect arrive on
            // different adapter events with different argument types. Both are filtered to this
            // peripheral and feed the same wait handle.
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs> disconnectedHandler = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    disconnectedEvent.Set();
                }
            };
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs> disconnectedHandler2 = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    disconnectedEvent.Set();
                }
            };

            Log.Debug("DfuController Start DFU...");

            try
            {
                dfuCharacteristicControlPoint.ValueUpdated += notificationReceivedHandler;

                IBluetoothLE ble = CrossBluetoothLE.Current;
                ble.Adapter.DeviceConnectionLost += disconnectedHandler;
                ble.Adapter.DeviceDisconnected += disconnectedHandler2;

                // One bit per image present: softdevice 0x01, bootloader 0x02, application 0x04.
                // An application-only update, as StartFirmwareUpload sends, gives 0x04; all three
                // give 0x07.
                byte imageType = 0x00;
                if (softdevice != null)
                {
                    imageType |= 0x01;
                }
                if (bootloader != null)
                {
                    imageType |= 0x02;
                }
                if (application != null)
                {
                    imageType |= 0x04;
                }

                // Example: Payload transfer request ({1 (OpCode StartDfu), imageType}). Response expected (Example: {16, 1, 1 (request, success)}).
                await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeStartDfu, imageType }, true);

                // Size packet: three 32-bit lengths in BitConverter's machine byte order at
                // offsets 0, 4 and 8, with zero for an absent image. A 1000-byte application alone
                // gives E8-03-00-00 in the last four bytes on a little-endian device.
                byte[] data = new byte[12];
                Array.Copy(BitConverter.GetBytes((uint)(softdevice != null ? softdevice.Length : 0)), 0, data, 0, 4);
                Array.Copy(BitConverter.GetBytes((uint)(bootloader != null ? bootloader.Length : 0)), 0, data, 4, 4);
                Array.Copy(BitConverter.GetBytes((uint)(application != null ? application.Length : 0)), 0, data, 8, 4);
                await WriteData(dfuCharacteristicPacket, data);

                // WaitAny returns the index of the handle that fired: 0 for the response, 1 for a
                // disconnect, or WaitTimeout if neither fires within 8000 ms.
                int index = await Task.Factory.StartNew(() => WaitHandle.WaitAny(new WaitHandle[] {
                    responseReceivedEvent,
                    disconnectedEvent
                }, startDfuTimeout),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (index == WaitHandle.WaitTimeout)
                {
                    Log.Debug("DfuController Start DFU not acknowledged!");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
                if (index == 1 /*disconnectedEvent*/)
                {
                    Log.Debug("DfuController Disconnected... Maybe device enters bootloader.");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
                // A response did arrive, but byte 2 held a value other than Success.
                if (responseValue != responseValueSuccess)
                {
                    Log.Debug("DfuController Invalid response");
                    throw new DfuFailureException(DfuFailure.InvalidResponse);
                }
            }
            finally
            {
                dfuCharacteristicControlPoint.ValueUpdated -= notificationReceivedHandler;

                IBluetoothLE ble = CrossBluetoothLE.Current;
                ble.Adapter.DeviceConnectionLost -= disconnectedHandler;
                ble.Adapter.DeviceDisconnected -= disconnectedHandler2;
            }
        }

        /// <summary>
        /// Start sequence for revision 4. It enables notifications, writes StartDfu once with image
        /// type 0 and again with the real bitmask, and pauses startDfuNextAttemptDelay (1000 ms)
        /// after each write. No response is awaited, so UpdateAsync treats the bootloader as
        /// started once both writes have gone through.
        /// </summary>
        async Task StartBootloaderRevision4(IDevice peripheral, ICharacteristic dfuCharacteristicControlPoint, byte[] softdevice, byte[] bootloader, byte[] application)
        {
            Log.Debug("DfuController Start DFU...");
            IBluetoothLE ble = CrossBluetoothLE.Current;

            await dfuCharacteristicControlPoint.StartUpdatesAsync();

            byte imageType = 0x00;

            await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeStartDfu, imageType });
            await Task.Delay(startDfuNextAttemptDelay);
            if (softdevice != null) { imageType |= 0x01; }
            if (bootloader != null) { imageType |= 0x02; }
            if (application != null) { imageType |= 0x04; }
            await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeStartDfu, imageType });
            await Task.Delay(startDfuNextAttemptDelay);
        }

        /// <summary>
        /// Used for revisions 0 and 1. It sends StartDfu with the image-type bitmask and waits up
        /// to 8000 ms for this peripheral to disconnect, which is taken as the device switching to
        /// its bootloader. A timeout throws InvalidResponse. Unlike StartDFU, it sends no size
        /// packet and does not listen for a control-point response.
        /// </summary>
        async Task StartBootloader(IDevice peripheral, ICharacteristic dfuCharacteristicControlPoint, byte[] softdevice, byte[] bootloader, byte[] application)
        {
            var disconnectedEvent = new AutoResetEvent(false);

            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs> disconnectedHandler = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    disconnectedEvent.Set();
                }
            };
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs> disconnectedHandler2 = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    disconnectedEvent.Set();
                }
            };

            Log.Debug("DfuController Start DFU...");

            try
            {
                IBluetoothLE ble = CrossBluetoothLE.Current;
                ble.Adapter.DeviceConnectionLost += disconnectedHandler;
                ble.Adapter.DeviceDisconnected += disconnectedHandler2;

                byte imageType = 0x00;
                if (softdevice != null)
                {
                    imageType |= 0x01;
                }
                if (bootloader != null)
                {
                    imageType |= 0x02;
                }
                if (application != null)
                {
                    imageType |= 0x04;
                }

                // Example: Payload transfer request ({1 (OpCode StartDfu), imageType}). Response expected (Example: {16, 1, 1 (request, success)}).
                WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeStartDfu, imageType }, true);

                // Wait until device enters bootloader
                int index = await Task.Factory.StartNew(() => WaitHandle.WaitAny(new WaitHandle[] {
                    disconnectedEvent
                }, startDfuTimeout),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // Only the disconnect handle is in the array, so WaitAny returns either 0 or
                // WaitTimeout.
                if (index == WaitHandle.WaitTimeout)
                {
                    Log.Debug("DfuController Unable to enter bootloader!");
                    throw new DfuFailureException(DfuFailure.InvalidResponse);
                }
                Log.Debug("DfuController Disconnected... Device enters bootloader.");
            }
            finally
            {
                IBluetoothLE ble = CrossBluetoothLE.Current;
                ble.Adapter.DeviceConnectionLost -= disconnectedHandler;
                ble.Adapter.DeviceDisconnected -= disconnectedHandler2;
            }
        }

        /// <summary>
        /// Without a revision characteristic, the service is treated as revision 0. Otherwise
        /// exactly two bytes must be read and are decoded with BitConverter.ToUInt16 in machine
        /// order; the bytes 08-00 on a little-endian device give revision 8. Any other length
        /// throws InvalidResponse.
        /// </summary>
        private async Task<int> ReadDfuRevision(IDevice peripheral, ICharacteristic dfuCharacteristicRevision)
        {
            if (dfuCharacteristicRevision == null)
            {
                return 0;
            }

            byte[] data = await ReadData(dfuCharacteristicRevision);

            if (data.Length != 2)
            {
                throw new DfuFailureException(DfuFailure.InvalidResponse);
            }

            return BitConverter.ToUInt16(data, 0);
        }

        /// <summary>
        /// Sends the revision-specific init data, then waits up to initializeDfuParametersTimeout
        /// (6000 ms) for a response on the control point. The CRC is a single CRC-16 chained over
        /// the softdevice, bootloader and application in that order, starting from 0xFFFF. Revision
        /// 0 sends the opcode and then a 4-byte CRC. Revision 4 sends a 12-byte size block.
        /// Revisions 5 to 8 send 0x02,0x00, a 14-byte init packet, and then 0x02,0x01. Any other
        /// revision throws NotSupported before anything is sent.
        /// </summary>
        private async Task InitializeDfuParameters(IDevice peripheral, ICharacteristic dfuCharacteristicPacket, ICharacteristic dfuCharacteristicControlPoint, byte[] softdevice, byte[] bootloader, byte[] application, int dfuRevision)
        {
            var responseReceivedEvent = new AutoResetEvent(false);
            byte responseValue = 0;
            // Either an InitializeDfuParameters response or a StartDfu response releases the wait,
            // and each stores its byte 2 in responseValue.
            EventHandler<Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs> notificationReceivedHandler = (sender, e) =>
            {
                var data = e.Characteristic.Value;
                if (data == null)
                {
                    return;
                }
                // Example: Receive DFU Parameters Response. Content: {16, 2, responseValue}
                if (data.Length >= 3 && data[0] == opCodeResponseCode && data[1] == opCodeInitializeDfuParameters)
                {
                    responseValue = data[2];
                    Log.Debug("DfuController Initialize DFU parameters response ({0})", responseValue);
                    responseReceivedEvent.Set();
                }
                // Example: Receive startDFU OpCode response. Content: {16, 1, responseValue}

                if (data.Length >= 3 && data[0] == opCodeResponseCode && data[1] == opCodeStartDfu)
                {
                    responseValue = data[2];
                    Log.Debug("DfuController DFU Start response: ({0})", responseValue);
                    responseReceivedEvent.Set();
                }
            };

            // Absent images are skipped. For an application-only update this is just Crc16Compute
            // over that one array, seeded with 0xFFFF.
            ushort crc = 0xffff;
            if (softdevice != null)
            {
                crc = Crc16Compute(softdevice, 0, softdevice.Length, crc);
            }
            if (bootloader != null)
            {
                crc = Crc16Compute(bootloader, 0, bootloader.Length, crc);
            }
            if (application != null)
            {
                crc = Crc16Compute(application, 0, application.Length, crc);
            }

            Log.Debug("DfuController Initialize DFU Parameters...");

            try
            {
                dfuCharacteristicControlPoint.ValueUpdated += notificationReceivedHandler;

                // Packet transfer request ({2 (OpCode InitializeDfuParameters), 0x00}). Response expected (Example: {16, 2, 1 (request, success)}).
                if (dfuRevision == 0 /*Nordic Apps*/)
                {
                    await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeInitializeDfuParameters }, true, 2);

                    byte[] data = new byte[4];
                    // The 16-bit CRC, widened to uint, fills four bytes, with the upper two bytes
                    // zero.
                    Array.Copy(BitConverter.GetBytes((uint)crc), data, 4);
                    await WriteData(dfuCharacteristicPacket, data, true);
                }
                else if (dfuRevision == 4 /*Nordic SDK v14*/)
                {
                    byte[] data = new byte[12];
                    // Only the application length is written, as 16 bits at offset 8 of an
                    // otherwise zero 12-byte block. Offset 8 is also where StartDFU's size packet
                    // places the application length.
                    Array.Copy(BitConverter.GetBytes((UInt16)application.Length), 0, data, 8, 2);
                    await WriteData(dfuCharacteristicPacket, data, true);
                }
                else if (dfuRevision >= 5 /*Nordic SDK 15*/ && dfuRevision <= 8)
                {
                    await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeInitializeDfuParameters, 0x00 }, true, 2);

                    // Layout, following the inline names: a 16-bit zero, a 16-bit zero, a 32-bit
                    // zero, a 16-bit 1, a 16-bit 0xFFFE, and then the CRC at offsets 12 and 13,
                    // for 14 bytes in all.
                    byte[] data = new byte[14];
                    Array.Copy(BitConverter.GetBytes((UInt16)0x0000  /*DFU_DEVICE_TYPE*/), 0, data, 0, 2);
                    Array.Copy(BitConverter.GetBytes((UInt16)0x0000  /*DFU_DEVICE_REVISION*/), 0, data, 2, 2);
                    Array.Copy(BitConverter.GetBytes((UInt32)0x00000000 /*DFU_APP_VERSION*/), 0, data, 4, 4);
                    Array.Copy(BitConverter.GetBytes((UInt16)0x0001) /*SD_COUNT */, 0, data, 8, 2);
                    Array.Copy(BitConverter.GetBytes((UInt16)0xFFFE /*DFU_FW_TYPE_SOFTDEVICE */), 0, data, 10, 2);
                    Array.Copy(BitConverter.GetBytes(crc), 0, data, 12, 2);
                    await WriteData(dfuCharacteristicPacket, data, true);

                    // Send Complete DFU Init Packet
                    await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeInitializeDfuParameters, 0x01 }, true, 2);
                }
                else
                {
                    throw new DfuFailureException(DfuFailure.NotSupported);
                }

                // Task.Run moves the blocking WaitOne off the caller's thread. A false result
                // means no response arrived within 6000 ms.
                if (!await Task.Run(() => responseReceivedEvent.WaitOne(initializeDfuParametersTimeout)))
                {
                    Log.Debug("DfuController Initialize DFU parameters not acknowledged!");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
            }
            finally
            {
                dfuCharacteristicControlPoint.ValueUpdated -= notificationReceivedHandler;
            }
        }
        /// <summary>
        /// Asks the device for a packet receipt notification every PacketReceiveNotificationCount
        /// packets and sends ReceiveFirmwareImage. It then streams the softdevice, bootloader and
        /// application in that order through TransmitFirmwareData, passing the packet counter along
        /// so the receipt pacing runs across image boundaries. After the last packet, it waits up
        /// to 2000 ms for the 0x10,0x03 response.
        /// </summary>
        async Task TransmitFirmware(IDevice peripheral, ICharacteristic dfuCharacteristicPacket, ICharacteristic dfuCharacteristicControlPoint, byte[] softdevice, byte[] bootloader, byte[] application, DfuOptions options)
        {
            var packetReceiptNotificationEvent = new AutoResetEvent(false);
            var responseReceivedEvent = new AutoResetEvent(false);
            byte responseValue = 0;
            EventHandler<Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs> notificationReceivedHandler = (sender, e) =>
            {
                var data = e.Characteristic.Value;
                if (data == null)
                {
                    return;
                }
                // Example: Receive transmit firmware response. Content: {16, 3, responseValue}
                if (data.Length >= 3 && data[0] == opCodeResponseCode && data[1] == opCodeReceiveFirmwareImage)
                {
                    responseValue = data[2];
                    Log.Debug("DfuController Firmware receive response ({0})", responseValue);
                    // The final response also sets the receipt event, so a pacing wait in
                    // TransmitFirmwareData that falls at the end of the image is released too.
                    packetReceiptNotificationEvent.Set();
                    responseReceivedEvent.Set();
                }
                // Packet receipt notification {17,[bytesReceived (uint32)]}
                else if (data.Length >= 1 && data[0] == opCodePacketReceiptNotification)
                {
                    Log.Debug("DfuController Packet receipt notification");
                    packetReceiptNotificationEvent.Set();
                }
                else
                {
                    Log.Debug("DfuController Unexpected notification ({0})", BitConverter.ToString(data));
                }
            };

            Log.Debug("DfuController Transmit firmware...");

            try
            {
                dfuCharacteristicControlPoint.ValueUpdated += notificationReceivedHandler;

                // The count goes out little-endian in two bytes, so 300 is sent as 0x2C, 0x01.
                // TransmitFirmwareData paces its waits from the same options value.
                Log.Debug("DfuController Enable packet receive notification");
                // Packet receipt notification request ({8 (OpCode PacketReceiptNotificationRequest), count (uint16)}).
                await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodePacketReceiptNotificationRequest, (byte)(options.PacketReceiveNotificationCount % 256), (byte)(options.PacketReceiveNotificationCount / 256) }, true, 2);

                Log.Debug("DfuController Send receive firmware image command");

                // transfer request ({3 (OpCode ReceiveFirmwareImage)}). Response expected (Example: {16, 3, 1 (request, success)}).
                await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeReceiveFirmwareImage }, true, 2);

                // Running total of packets sent since ReceiveFirmwareImage, carried through all
                // three images.
                int packetCounter = 0;
                //  Transmit Softdevice Firmware
                if (softdevice != null)
                {
                    packetCounter = await TransmitFirmwareData(dfuCharacteristicPacket, softdevice, packetCounter, packetReceiptNotificationEvent, DfuStatus.TransmitSoftdevice, options);
                }

                // Transmit Bootloader Firmware
                if (bootloader != null)
                {
                    packetCounter = await TransmitFirmwareData(dfuCharacteristicPacket, bootloader, packetCounter, packetReceiptNotificationEvent, DfuStatus.TransmitBootloader, options);
                }

                // Transmit Application Firmware
                if (application != null)
                {
                    packetCounter = await TransmitFirmwareData(dfuCharacteristicPacket, application, packetCounter, packetReceiptNotificationEvent, DfuStatus.TransmitApplication, options);
                }

                // Only the ReceiveFirmwareImage response sets this event; receipt notifications do
                // not.
                if (!await Task.Run(() => responseReceivedEvent.WaitOne(receiveFirmwareResponseTimeout)))
                {
                    Log.Debug("DfuController Receive firmware response not received!");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
            }
            finally
            {
                dfuCharacteristicControlPoint.ValueUpdated -= notificationReceivedHandler;
            }
        }

        /// <summary>
        /// Splits one image into packets of TransmitFirmwarePacketSize bytes and writes each to the
        /// packet characteristic without logging or retries. It raises a Progress event roughly
        /// every 200 bytes and always after the last packet. After every
        /// PacketReceiveNotificationCount-th packet, it waits up to 2000 ms for a receipt
        /// notification. It returns the updated packet count for the next image.
        /// </summary>
        private async Task<int> TransmitFirmwareData(ICharacteristic dfuCharacteristicPacket, byte[] firmware, int initPacketIndex, AutoResetEvent packetReceiptNotificationEvent, DfuStatus status, DfuOptions options)
        {
            if (Progress != null)
            {
                Progress.Invoke(this, new DfuProgressEventArgs(status));
            }

            int firmwareOffset = 0;
            int transmitStepSize = 0;
            int transmitProgress = 0;
            // i starts from the count left by the previous image, so receipt waits follow the
            // total number of packets sent since ReceiveFirmwareImage.
            int i = initPacketIndex;
            while (firmwareOffset < firmware.Length)
            {
                // Calculate step size
                transmitStepSize = Math.Min(firmware.Length - firmwareOffset, TransmitFirmwarePacketSize);

                // Transmit data step
                byte[] transmitDataBuffer = new byte[transmitStepSize];
                System.Array.Copy(firmware, firmwareOffset, transmitDataBuffer, 0, transmitStepSize);
                await WriteData(dfuCharacteristicPacket, transmitDataBuffer, false);

                // Update transmission state
                firmwareOffset += transmitStepSize;
                i++;

                // Notify progress event
                transmitProgress += transmitStepSize;
                // transmitProgress keeps the remainder. After ten 20-byte packets it reaches 200,
                // an event fires, and it drops back to 0. The final packet always raises an event
                // because the offset then reaches the image length.
                if (transmitProgress >= TransmitFirmwareProgressEventInterval || firmwareOffset >= firmware.Length)
                {
                    if (Progress != null)
                    {
                        Progress.Invoke(this, new DfuProgressEventArgs(status, firmwareOffset, firmware.Length));
                    }

                    transmitProgress -= TransmitFirmwareProgressEventInterval;
                }

                // Wait for packetReceiptNotification
                if (i % options.PacketReceiveNotificationCount == 0)
                {
                    // With a count of 10 and a starting index of 0, this wait happens after
                    // packets 10, 20, 30 and so on. Reset then clears any extra signal, so the
                    // next wait needs a fresh notification.
                    if (!await Task.Run(() => packetReceiptNotificationEvent.WaitOne(packetReceiptNotificationTimeout)))
                    {
                        Log.Debug("DfuController Packet receipt notification not received!");
                        throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                    }
                    packetReceiptNotificationEvent.Reset();
                }
            }

            return i;
        }
        /// <summary>
        /// Writes ValidateFirmware with up to two retries and waits up to 5000 ms for the 0x10,0x04
        /// response. No response throws MissingAcknowledged. A CrcError value throws CrcError, and
        /// any other non-success value throws InvalidResponse.
        /// </summary>
        private async Task ValidateFirmware(IDevice peripheral, ICharacteristic dfuCharacteristicPacket, ICharacteristic dfuCharacteristicControlPoint)
        {
            var responseReceivedEvent = new AutoResetEvent(false);
            byte responseValue = 0;
            EventHandler<Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs> notificationReceivedHandler = (sender, e) =>
            {
                var data = e.Characteristic.Value;
                if (data == null)
                {
                    return;
                }
                // Example: Receive firmware validate response. Content: {16, 4, responseValue}
                if (data.Length >= 3 && data[0] == opCodeResponseCode && data[1] == opCodeValidateFirmware)
                {
                    responseValue = data[2];
                    Log.Debug("DfuController Validate firmware response ({0})", responseValue);
                    responseReceivedEvent.Set();
                }
            };

            Log.Debug("DfuController Validate firmware...");

            try
            {
                dfuCharacteristicControlPoint.ValueUpdated += notificationReceivedHandler;

                await WriteData(dfuCharacteristicControlPoint, new byte[] { opCodeValidateFirmware }, true, 2);

                if (!await Task.Run(() => responseReceivedEvent.WaitOne(validateFirmwareTimeout)))
                {
                    Log.Debug("DfuController Validate firmware not acknowledged!");
                    throw new DfuFailureException(DfuFailure.MissingAcknowledged);
                }
                if (responseValue != responseValueSuccess)
                {
                    throw new DfuFailureException(responseValue == responseValueCrcError ? DfuFailure.CrcError : DfuFailure.InvalidResponse);
                }
            }
            finally
            {
                dfuCharacteristicControlPoint.ValueUpdated -= notificationReceivedHandler;
            }
        }

        /// <summary>
        /// Here success is a disconnect. The method writes ActivateImageAndReset and waits up to
        /// 5000 ms for this peripheral to drop, returning as soon as it does. It makes up to three
        /// such attempts and then throws MissingAcknowledged. A throw from the write call is only
        /// logged, so the disconnect wait still follows it.
        /// </summary>
        private async Task ActivateImageAndReset(IDevice peripheral, ICharacteristic dfuCharacteristicControlPoint)
        {
            IBluetoothLE ble = CrossBluetoothLE.Current;

            var disconnectedEvent = new AutoResetEvent(false);
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs> disconnectedHandler = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    Log.Debug("DfuController Disconnected!");
                    disconnectedEvent.Set();
                }
            };
            EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs> disconnectedHandler2 = (sender, e) =>
            {
                if (e.Device == peripheral)
                {
                    Log.Debug("DfuController Disconnected!");
                    disconnectedEvent.Set();
                }
            };
            Log.Debug("DfuController Activate image and reset...");

            try
            {
                ble.Adapter.DeviceConnectionLost += disconnectedHandler;
                ble.Adapter.DeviceDisconnected += disconnectedHandler2;

                // retry is incremented before each attempt, so the loop runs with the values 1, 2
                // and 3 and exits after the third unanswered wait.
                int retry = 0;
                do
                {
                    retry++;

                    try
                    {
                        dfuCharacteristicControlPoint.WriteAsync(new byte[] { opCodeActivateImageAndReset });
                    }
                    catch (Exception)
                    {
                        Log.Debug("DfuController Write failed, but it may be because the device did a reset.");
                    }

                    if (await Task.Run(() => disconnectedEvent.WaitOne(activateImageAndResetTimeout)))
                    {
                        return;
                    }
                    Log.Debug("DfuController Disconnect as acknowledge missing!");
                }
                while (retry < 3);
            }
            finally
            {
                ble.Adapter.DeviceConnectionLost -= disconnectedHandler;
                ble.Adapter.DeviceDisconnected -= disconnectedHandler2;
            }

            // Reached only after three waits without a disconnect; returning from inside the loop
            // skips it, but the finally block still runs.
            throw new DfuFailureException(DfuFailure.MissingAcknowledged);
        }

        /// <summary>
        /// Runs the whole transfer against a device that exposes the DFU service. It checks the
        /// images and strips the first 4096 bytes of a softdevice. It then repeats a pass of
        /// connecting (up to three tries), discovering the service, reading its revision and
        /// starting the bootloader, until a start succeeds or a third failed start is rethrown.
        /// After that it initializes the parameters, transmits, validates and activates. Once the
        /// try block is entered, the outcome is sent to the backend and passed to CompletedPrivate,
        /// the device is disconnected, and any captured exception is rethrown afterwards.
        /// </summary>
        public async Task UpdateAsync(IDevice dfuPeripheral, byte[] softdevice, byte[] bootloader, byte[] application, DfuOptions options = null)
        {
            var peripheral = dfuPeripheral;
            DfuFailure failure = DfuFailure.None;
            System.Exception updateException = null;
            Log.Debug("DfuController UpdateAsync  Called");
            // A null image means the image is not included, but an empty array is rejected. These
            // argument errors are thrown before the try block, so they skip the reporting and the
            // Completed event below.
            if (softdevice != null && softdevice.Length == 0)
            {
                throw new ArgumentException("InvalidParameter", "softdevice");
            }
            if (bootloader != null && bootloader.Length == 0)
            {
                throw new ArgumentException("InvalidParameter", "bootloader");
            }
            if (application != null && application.Length == 0)
            {
                throw new ArgumentException("InvalidParameter", "application");
            }

            // Assign specifications
            var compatibleServices = new List<DfuServiceDefinition>();
            // A single default DfuServiceDefinition; its ServiceUuid, ControlPointUuid, PacketUuid
            // and RevisionUuid drive the search below.
            var norderioLegacyDfu = new DfuServiceDefinition();
            compatibleServices.Add(norderioLegacyDfu);

            int dfuRevision = 0;
            if (options == null)
            {
                options = new DfuOptions();
            }
            // Remove softdevice bootloader information (to find Nordic master boot record)
            if (softdevice != null)
            {
                // A softdevice shorter than 0x1000 (4096) bytes is rejected. A longer one loses
                // its first 4096 bytes, so a 10000-byte image becomes 5904 bytes before the size
                // packet, the CRC and the transmission use it.
                if (softdevice.Count() < 0x1000)
                {
                    throw new System.ArgumentException("InvalidParameter", "softdevice");
                }
                byte[] temp = new byte[softdevice.Count() - 0x1000];
                Array.Copy(softdevice, 0x1000, temp, 0, temp.Count());
                softdevice = temp;
            }

            try
            {
                int startDfuAttempt = 0;
                bool dfuStarted = false;
                ICharacteristic dfuCharacteristicControlPoint = null;
                ICharacteristic dfuCharacteristicPacket = null;
                do
                {
                    // startDfuAttempt counts passes through the whole connect, discover and start
                    // sequence. The first pass logs without an attempt number.
                    if (++startDfuAttempt <= 1)
                    {
                        Log.Debug("DfuController Start DFU of device '{0}'", peripheral.Name);
                    }
                    else
                    {
                        Log.Debug("DfuController Start DFU of device '{0}' - Attempt #{1}", peripheral.Name, startDfuAttempt);
                    }

                    if (Progress != null)
                    {
                        Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ConnectingDevice));
                    }

                    int connectAttempt = 0;
                    bool isConnected = false;
                    // Up to three Connect calls, with a 1000 ms pause before each call after the
                    // first. The third failure propagates to the catch blocks at the end of
                    // UpdateAsync.
                    do
                    {
                        if (++connectAttempt <= 1)
                        {
                            Log.Debug("DfuController Connecting " + peripheral.Name);
                        }
                        else
                        {
                            await Task.Delay(connectNextAttemptDelay);

                            Log.Debug("DfuController Connecting '{0}' - Attempt #{1}", peripheral.Name, connectAttempt);
                        }
                        try
                        {
                            await Connect(peripheral);
                            isConnected = true;
                        }
                        catch (Exception ex)
                        {
                            Log.Debug(string.Format("Connect '{0}' failed - Exception", peripheral.Name), ex);

                            if (connectAttempt >= 3)
                            {
                                throw;
                            }
                        }
                    }
                    while (!isConnected);

                    // Optional: Wait until message "E/PowerManagerService: Timed out while acquiring suspend blocker." disappears in logcat
                    if (startDfuAttempt <= 1 && options.DelayAfterInitialConnect > 0)
                    {
                        // The optional delay applies only on the first pass, not after
                        // reconnecting for a later attempt.
                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ConnectDelay));
                        }
                        await Task.Delay(options.DelayAfterInitialConnect);
                    }

                    if (Progress != null)
                    {
                        Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.DiscoverServices));
                    }

                    IBluetoothLE ble = CrossBluetoothLE.Current;
                    // Full service discovery runs before the lookups by UUID below.
                    await peripheral.GetServicesAsync();

                    // Try to find DFU service
                    dfuCharacteristicControlPoint = null;
                    // Reset on every pass, so handles from an earlier connection are not carried
                    // into this one.
                    dfuCharacteristicPacket = null;
                    ICharacteristic dfuCharacteristicRevision = null;
                    bool serviceFound = false;

                    foreach (var serviceDefinition in compatibleServices)
                    {
                        var dfuService = await peripheral.GetServiceAsync(Guid.Parse(serviceDefinition.ServiceUuid.ToLower()));
                        if (dfuService != null)
                        {
                            dfuCharacteristicControlPoint = await dfuService.GetCharacteristicAsync(Guid.Parse(serviceDefinition.ControlPointUuid.ToLower()));
                            dfuCharacteristicPacket = await dfuService.GetCharacteristicAsync(Guid.Parse(serviceDefinition.PacketUuid.ToLower()));
                            dfuCharacteristicRevision = await dfuService.GetCharacteristicAsync(Guid.Parse(serviceDefinition.RevisionUuid.ToLower()));

                            // A service counts only if both the control point and packet
                            // characteristics exist. The revision characteristic may be missing,
                            // in which case ReadDfuRevision returns 0.
                            if (dfuCharacteristicPacket != null && dfuCharacteristicControlPoint != null)
                            {
                                serviceFound = true;
                                break;
                            }
                        }
                    }
                    if (!serviceFound)
                    {
                        Log.Debug("DfuController DFU service not found!");
                        throw new DfuFailureException(DfuFailure.NoCompatibleServiceFound);
                    }

                    // Check DFU version

                    if (Progress != null)
                    {
                        Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ReadDfuRevision));
                    }

                    dfuRevision = await ReadDfuRevision(peripheral, dfuCharacteristicRevision);
                    Log.Debug("DfuController DFU service revision: {0}", dfuRevision);

                    // Revisions 0 and 1 only ask the device to enter its bootloader. On success,
                    // continue jumps to the loop test with dfuStarted still false, so the loop
                    // runs again: it reconnects, rediscovers the service and reads the revision
                    // afresh. A failure is retried until the third pass, where it is rethrown.
                    if (dfuRevision <= 1 /*Nordic Apps, Nordic SDK v4, Nordic SDK v5, Nordic SDK v6, Nordic SDK v14 */)
                    {
                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.PrepareService));
                        }

                        // Enable Notification
                        await dfuCharacteristicControlPoint.StartUpdatesAsync();

                        if (options.DelayBeforeStartDfu > 0)
                        {
                            await Task.Delay(options.DelayBeforeStartDfu);
                        }

                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.StartUpdate));
                        }

                        try
                        {
                            // Start firmware update
                            await StartBootloader(peripheral, dfuCharacteristicControlPoint, softdevice, bootloader, application);
                            continue;
                        }
                        catch (Exception)
                        {
                            Log.Debug("DfuController Failed to start DFU!");
                            if (startDfuAttempt >= 3)
                            {
                                throw;
                            }
                            continue;
                        }
                    }
                    else if (dfuRevision == 4 /*Nordic SDK v14*/)
                    {
                        // Revision 4 counts as started as soon as StartBootloaderRevision4's
                        // writes complete. An exception there goes straight to the outer catch,
                        // without the retry the other branches use.
                        await StartBootloaderRevision4(peripheral, dfuCharacteristicControlPoint, softdevice, bootloader, application);
                        dfuStarted = true;
                    }
                    else
                    {
                        // All other revisions (2, 3, and 5 upward) use the full StartDFU
                        // handshake, with up to three attempts.
                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.PrepareService));
                        }

                        // Enable Notification
                        await dfuCharacteristicControlPoint.StartUpdatesAsync();

                        if (options.DelayBeforeStartDfu > 0)
                        {
                            await Task.Delay(options.DelayBeforeStartDfu);
                        }

                        if (Progress != null)
                        {
                            Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.StartUpdate));
                        }

                        try
                        {
                            // Start firmware update
                            await StartDFU(peripheral, dfuCharacteristicPacket, dfuCharacteristicControlPoint, softdevice, bootloader, application);
                            dfuStarted = true;
                        }
                        catch (Exception)
                        {
                            Log.Debug("DfuController Failed to start DFU!");
                            if (startDfuAttempt >= 3)
                            {
                                throw;
                            }
                        }

                        // After a failed start that is not yet the third, the device is
                        // disconnected if still connected, and the next pass waits 1000 ms before
                        // reconnecting.
                        if (!dfuStarted)
                        {
                            // Disconnect
                            if (ble.Adapter.ConnectedDevices.IndexOf(peripheral) >= 0)
                            {
                                await Disconnect(peripheral);
                            }
                            await Task.Delay(startDfuNextAttemptDelay);
                        }
                    }
                }
                while (!dfuStarted);

                if (Progress != null)
                {
                    Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.InitializeUpdateParameters));
                }
                // dfuRevision from the last pass decides the init format. InitializeDfuParameters
                // throws NotSupported for any revision outside 0, 4 and 5 to 8.
                await InitializeDfuParameters(peripheral, dfuCharacteristicPacket, dfuCharacteristicControlPoint, softdevice, bootloader, application, dfuRevision);

                await TransmitFirmware(peripheral, dfuCharacteristicPacket, dfuCharacteristicControlPoint, softdevice, bootloader, application, options);

                if (Progress != null)
                {
                    Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ValidateFirmware));
                }

                await ValidateFirmware(peripheral, dfuCharacteristicPacket, dfuCharacteristicControlPoint);

                if (Progress != null)
                {
                    Progress.Invoke(this, new DfuProgressEventArgs(DfuStatus.ActivateImageAndReset));
                }
                await ActivateImageAndReset(peripheral, dfuCharacteristicControlPoint);

                Log.Debug("DfuController DFU update of device '{0}' completed", peripheral.Name);

            }
            catch (DfuFailureException ex)
            {
                // A DfuFailureException keeps its specific failure; any other exception is
                // reported as UnknownError.
                updateException = ex;
                failure = ex.Failure;
            }
            catch (Exception ex)
            {
                updateException = ex;
                failure = DfuFailure.UnknownError;
            }
            // The backend message uses a different key for success and for failure, with the
            // DfuFailure name as its value.
            if (failure == DfuFailure.None)
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>();
                attributes.Add("EndFirmwareUpgrade-Success", failure.ToString());
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, attributes);
                Log.Debug("DfuController DFU update completed with success");
            }
            else
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>();
                attributes.Add("EndFirmwareUpgrade-Failure", failure.ToString());
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, attributes);
                Log.Debug("DfuController DFU update failed", updateException);
            }

            // Completed is raised before the final disconnect is attempted.
            CompletedPrivate(this, new DfuCompletedEventArgs(failure));
            try
            {
                // Disconnect errors are logged and dropped, so they cannot replace the update's
                // own result.
                await Disconnect(peripheral);
            }
            catch (Exception)
            {
                Log.Debug("DfuController ??catch??");
            }

            // Rethrowing after reporting lets the task started by Update log the failure as well.
            if (updateException != null)
            {
                throw updateException;
            }
        }

        /// <summary>
        /// Unpacks the array Update builds, in this order: device, softdevice, bootloader,
        /// application, options.
        /// </summary>
        private async Task UpdateThread(object[] parameter)
        {
            await UpdateAsync((IDevice)parameter[0], (byte[])parameter[1], (byte[])parameter[2], (byte[])parameter[3], (DfuOptions)parameter[4]);
        }
        /// <summary>
        /// Starts UpdateAsync on a new Task, with each image padded by WordSizeBinary, and returns
        /// without waiting. While updateThread is set, further calls are ignored. The task's
        /// finally block clears the field, and exceptions from UpdateAsync are only logged there.
        /// </summary>
        public void Update(IDevice peripheral, byte[] softdevice, byte[] bootloader, byte[] application, DfuOptions options = null)
        {
            if (updateThread != null)
            {
                return;
            }
            Log.Debug("DfuController Update  Called");
            updateThread = new Task(async () =>
            {
                try
                {
                    await UpdateThread(new object[] { peripheral, WordSizeBinary(softdevice), WordSizeBinary(bootloader), WordSizeBinary(application), options });

                }
                catch (Exception ex)
                {
                    Log.Debug("DfuController Update failed", ex);
                }
                finally
                {
                    updateThread = null;
                }
            });
            updateThread.Start();
        }

        /// <summary>
        /// Pads an image with zero bytes up to the next multiple of four. Null stays null, and an
        /// array whose length is already divisible by four is returned as is. A 10-byte image
        /// becomes 12 bytes, with the last two bytes zero.
        /// </summary>
        static byte[] WordSizeBinary(byte[] image)
        {
            if (image == null)
            {
                return null;
            }
            if (image.Length % 4 == 0)
            {
                return image;
            }

            byte[] temp = new byte[((image.Length / 4) + 1) * 4];
            System.Array.Copy(image, temp, image.Length);
            return temp;
        }

        /// <summary>
        /// Table-free CRC-16 over size bytes starting at offset. It is seeded with crc, so calls
        /// can be chained across several arrays, and a size of 0 returns the seed unchanged. The
        /// shifts by 12 and 5 correspond to the CRC-16-CCITT polynomial 0x1021;
        /// InitializeDfuParameters starts it from 0xFFFF.
        /// </summary>
        static ushort Crc16Compute(byte[] data, int offset, int size, ushort crc)
        {
            for (int i = 0; i < size; i++)
            {
                // Swaps the high and low bytes of the running CRC before the next data byte is
                // folded into the low byte.
                crc = (ushort)((crc >> 8) | (crc << 8));
                crc ^= data[offset + i];
                // These three XOR steps fold the new low byte back in at bit offsets 0, 12 and 5
                // after reducing it by 4 bits, which applies the polynomial for one byte.
                crc ^= (ushort)(((crc & 0xff) >> 4));
                crc ^= (ushort)(crc << 8 << 4);
                crc ^= (ushort)((crc & 0xff) << 4 << 1);
            }
            return crc;
        }
    }
}
