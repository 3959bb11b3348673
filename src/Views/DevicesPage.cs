/*
 * Lists the account's devices from the API and lets the user remove them. The constructor renders
 * a loading bar, then Load fills `devices` and `limit` and renders again. Every change to loading,
 * removal or error state is kept in fields, followed by a full Render that rebuilds Content from
 * them. Removing the device marked as this computer logs out and leaves the page instead of
 * calling the delete API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Sylavia.Shared;

namespace Sylavia.Views;

public sealed class DevicesPage : UserControl
{
    readonly Shell shell;
    /// <summary>
    /// Null means not loaded yet, and Render then shows only a progress bar.
    /// </summary>
    List<APIClient.DeviceListResponse.Device>? devices;
    /// <summary>
    /// Stays null until a load succeeds, and the count heading is left out while it is null.
    /// </summary>
    int? limit;
    string? errorMessage;
    /// <summary>
    /// Id of the device whose delete call is running, so that its row shows a progress bar instead
    /// of the remove link.
    /// </summary>
    string? removingId;

    public DevicesPage(Shell shell)
    {
        this.shell = shell;
        Render();
        Load();
    }

    async Task Load()
    {
        try
        {
            var response = await APIClient.ListDevices();
            devices = response.Devices;
            limit = response.Limit;
            errorMessage = null;
        }
        catch (Exception e)
        {
            // A failed load keeps any list already shown; with none, an empty list moves the page
            // out of the loading state so the error can appear under it.
            devices ??= new List<APIClient.DeviceListResponse.Device>();
            errorMessage = ErrorMessage.Text(e);
        }
        Render();
    }

    void Render()
    {
        var brand = Brand.Current;
        // Compared with each device's Id both to badge the row and to choose the logout path in
        // Remove.
        var currentDeviceId = shell.Connection.Device?.DeviceId;

        var content = new List<Control>();
        if (devices == null)
            content.Add(new ProgressBar { IsIndeterminate = true, Margin = new Thickness(24) });
        else
        {
            var cards = devices.Select<APIClient.DeviceListResponse.Device, Control>(device =>
            {
                var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    UI.Text(device.Name, 15),
                }};
                if (device.Id == currentDeviceId)
                    name.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(brand.Teal, 0.15),
                        CornerRadius = new CornerRadius(50),
                        Padding = new Thickness(8, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = UI.Text(L.Get("this_computer"), 12, FontWeight.Bold, brand.TealBrush),
                    });

                var info = new StackPanel { Spacing = 2, Children = { name } };
                // The "added" line is shown only when FormatIsoDate returns a value.
                var added = AccountPages.FormatIsoDate(device.CreatedAt, withTime: true);
                if (added != null) info.Children.Add(UI.Secondary(L.Format("device_added", added), 12));

                // While any removal runs, only that device's row swaps its link for a bar; other
                // rows keep their links.
                Control removeSlot = removingId == device.Id
                    ? new ProgressBar { IsIndeterminate = true, Width = 60 }
                    : UI.LinkButton(L.Get("remove"), () => Remove(device, device.Id == currentDeviceId),
                        Brand.ErrorBrush);
                removeSlot.VerticalAlignment = VerticalAlignment.Center;

                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16, 10, 8, 10) };
                row.Children.Add(info);
                Grid.SetColumn(removeSlot, 1);
                row.Children.Add(removeSlot);
                return row;
            }).ToArray();

            // With a limit of 5 and 3 devices, the heading is "devices_count" formatted with 3 and
            // 5; the footer key switches to "no_devices_yet" when the list is empty.
            content.Add(UI.Section(
                limit is int l ? L.Format("devices_count", devices.Count, l) : null,
                L.Get(devices.Count == 0 ? "no_devices_yet" : "devices_footer"),
                null,
                cards));
        }

        if (errorMessage != null) content.Add(UI.ErrorText(errorMessage));
        Content = UI.Page(L.Get("devices"), shell.Pop, null, content.ToArray());
    }

    async Task Remove(APIClient.DeviceListResponse.Device device, bool isThisComputer)
    {
        var message = isThisComputer ? L.Get("remove_this_computer_confirm") : L.Format("remove_device_confirm", device.Name);
        var choice = await shell.Alert(null, message, 0, [L.Get("remove"), L.Get("cancel")]);
        // The remove button is at index 0 of the choices, so any other result cancels.
        if (choice != 0) return;

        // This computer is not deleted through the API: the connection logs out with the shell's
        // auth and the page is popped.
        if (isThisComputer)
        {
            await shell.Connection.Logout(shell.Auth);
            shell.Pop();
            return;
        }

        // Render runs before the await so the row shows its busy state during the call.
        removingId = device.Id;
        Render();
        try
        {
            await APIClient.DeleteDevice(device.Id);
            // The deleted entry is dropped from the local list rather than reloading from the
            // server.
            devices = devices?.Where(d => d.Id != device.Id).ToList();
            shell.Connection.ClearDeviceLimitError();
            errorMessage = null;
        }
        catch (Exception e)
        {
            errorMessage = ErrorMessage.Text(e);
        }
        finally
        {
            // Runs on success and failure alike, so the row always gets its link back.
            removingId = null;
            Render();
        }
    }
}
