/*
 * Drives the app's permission refresh against the test gateway and checks what ends up in the
 * phone's device and activation tables. Each test opens a Phone inside a using block, changes
 * phone.Gateway.Data while holding a lock on it, and triggers a refresh through Drawer. It then
 * waits for the alert or toast that ends the refresh before it reads the tables. The cases are a
 * full refresh followed by gateway edits, a number the gateway refuses, customisations kept across
 * a refresh, and a refresh of one device when that device is chosen with a raised
 * RefreshPermissionVersion.
 */
using System.Linq;
using Xunit;

namespace BelteLix.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void RefreshPermissionsFollowsTheGatewaysData()
        {
            using (var phone = new Phone())
            {
                // The app's number is set before launch, and the gateway's data lists two devices
                // for it, so the first refresh brings in both.
                phone.LaunchConfigured("27821234567");
                Drawer.RefreshPermissions(phone);
                // The refresh finishes in the background, so the tables are read only after the
                // alert that ends it appears.
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "permissions updated");

                var devices = phone.Devices();
                Assert.Equal(new[] { "Front Gate", "Pump House" }, devices.Select(d => d.DeviceName));
                Assert.Equal(new[] { "G-ULTRA 4G", "G-SPEAK ULTRA 2G" }, devices.Select(d => d.DeviceType));
                Assert.Equal(new[] { 1, 0 }, devices.Select(d => d.DeviceAdmin));
                // Six rows in all: Front Gate has four IOs, one of which is removed below, and
                // Pump House has the rest.
                Assert.Equal(6, phone.Activations().Count);
                var gate = phone.Activations().Single(a => a.FK_DeviceId == 1001 && a.IONumber == 1);
                // Gateway fields arrive translated: colour numbers become hex strings and the
                // button image id becomes an image file name.
                Assert.Equal(("Gate", 0, "#FF228B22", "#FFD3D3D3", "gate_open.png"), (gate.IOName, gate.IODirection, gate.CustomOnStateColour, gate.CustomOffStateColour, gate.ImageCustomSource));
                // An input's pastel green and grey are drawn as green and black text.
                var gateStatus = phone.Activations().Single(a => a.FK_DeviceId == 1001 && a.IONumber == 3);
                Assert.Equal((1, "#FF228B22", "#000000"), (gateStatus.IODirection, gateStatus.CustomOnStateColour, gateStatus.CustomOffStateColour));

                // Data is changed while a lock on it is held, as in every test here, so the edit
                // is a single step for any reader that takes the same lock.
                lock (phone.Gateway.Data)
                {
                    var frontGate = phone.Gateway.Data.Devices[0];
                    frontGate.DeviceName = "Main Gate";
                    frontGate.IOs[0].IOName = "Main Gate";
                    frontGate.IOs[0].ButtonImageId = 9;
                    // The next refresh drops this fourth IO's activation. Because this number is
                    // also removed from Pump House's AppNumbers, that whole device goes too.
                    frontGate.IOs.RemoveAt(3);
                    phone.Gateway.Data.Devices[1].AppNumbers.RemoveAll(n => n.Number == "27821234567");
                }
                Drawer.RefreshPermissions(phone);
                phone.WaitFor(() => phone.Alerts.Count == 1, "permissions updated again");
                Assert.Equal("Main Gate", phone.Devices().Single().DeviceName);
                // IONumbers 1 to 3 remain, in order, once the fourth IO is gone.
                Assert.Equal(new[] { 1, 2, 3 }, phone.Activations().Select(a => a.IONumber));
                gate = phone.Activations().First();
                // A custom name that was never set follows the gateway's new IOName, and
                // ButtonImageId 9 becomes gate_lock.png.
                Assert.Equal(("Main Gate", "Main Gate", "gate_lock.png"), (gate.IOName, gate.IOCustomName, gate.ImageCustomSource));

                phone.Main(() => phone.App.AppPhoneNumber = "27829999999");
                Drawer.RefreshPermissions(phone);
                // A number with no configs ends in a toast rather than the alert, and the refresh
                // empties both tables instead of keeping the old rows.
                phone.WaitFor(() => phone.Output.Contains("[toast] No configs available for this number"), "the refusal toasted");
                Assert.Empty(phone.Devices());
                Assert.Empty(phone.Activations());
            }
        }

        [Fact]
        public void ARefreshKeepsCustomisationsUnlessTheGatewayChangesThem()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                // Custom name, on colour and image are stored on the first two Front Gate IOs. The
                // gateway then changes only the second IO.
                phone.Main(() =>
                {
                    var database = new Classes.DatabaseManager();
                    foreach (var activation in database.GetActivations(FkDeviceIdOptional: 1001).Take(2))
                    {
                        activation.IOCustomName = "Mine";
                        activation.CustomOnStateColour = "#000000";
                        activation.ImageCustomSource = "siren.png";
                        database.UpdateActivation(activation);
                    }
                });
                lock (phone.Gateway.Data)
                {
                    var pedestrian = phone.Gateway.Data.Devices[0].IOs[1];
                    pedestrian.IOName = "Side Gate";
                    pedestrian.OnStateColour = 3;
                    pedestrian.ButtonImageId = 7;
                }
                Drawer.RefreshPermissions(phone);
                phone.WaitFor(() => phone.Alerts.Count == 1, "permissions updated");
                var ios = phone.Activations().Where(a => a.FK_DeviceId == 1001).ToList();
                // The first IO keeps all three custom values because the gateway left it alone.
                Assert.Equal(("Mine", "#000000", "siren.png"), (ios[0].IOCustomName, ios[0].CustomOnStateColour, ios[0].ImageCustomSource));
                // For the second IO, the gateway's new IOName, OnStateColour 3 and ButtonImageId 7
                // replace the custom values, giving Side Gate, #FF6495ED and garage.png.
                Assert.Equal(("Side Gate", "#FF6495ED", "garage.png"), (ios[1].IOCustomName, ios[1].CustomOnStateColour, ios[1].ImageCustomSource));
            }
        }

        [Fact]
        public void ANewPermissionVersionRefreshesThatDevice()
        {
            using (var phone = Drawer.WithDevices("27821234567"))
            {
                lock (phone.Gateway.Data)
                {
                    // Only Front Gate's version is raised, so choosing it refreshes that device
                    // alone. Pump House keeps its old name even though the gateway renamed it.
                    phone.Gateway.Data.Devices[0].RefreshPermissionVersion = 5;
                    phone.Gateway.Data.Devices[0].IOs[0].IOName = "Driveway";
                    phone.Gateway.Data.Devices[1].DeviceName = "Not asked";
                }
                // Earlier alerts are cleared so the wait below matches only this refresh's alert.
                phone.Alerts.Clear();
                Drawer.Choose(phone, "Front Gate");
                phone.WaitFor(() => phone.Devices()[0].RefreshPermissionVersion == 5, "the device refreshed");
                phone.WaitFor(() => phone.Alerts.Contains("Permissions updated: Please reselect your device"), "permissions updated");
                Assert.Equal("Driveway", phone.Activations().First().IOName);
                Assert.Equal("Pump House", phone.Devices()[1].DeviceName);
            }
        }
    }
}
