/*
 * Builds the account screens as Avalonia controls: the account overview, voluntary password
 * change, forced replacement of a temporary password, and account deletion. Each page factory
 * creates its fields and then defines local functions that capture them, so validation, submission
 * and busy tracking share one closure per page instance. Password pages re-run validation on every
 * TextChanged and again after each request finishes, which keeps the save button's enabled state
 * current. The account page shows the session email at once and starts a profile fetch that later
 * swaps in fuller details.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sylavia.Shared;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Sylavia.Views;

public static class AccountPages
{
    /// <summary>Formats an ISO8601 string as a local date, or date and time, in the selected language's culture.</summary>
    public static string? FormatIsoDate(string iso, bool withTime = false)
    {
        // AssumeUniversal makes a timestamp with no offset count as UTC before it is converted to
        // local time. Text that cannot be parsed returns null, so callers can leave the row out
        // rather than show a bad value.
        if (!System.DateTimeOffset.TryParse(iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d)) return null;

        var culture = AppLanguage.Selected.Culture;
        var local = d.ToLocalTime();
        // "g" is the culture's short date plus short time, and "D" is its long date pattern, so
        // the output follows the selected language rather than the OS culture.
        return withTime ? local.ToString("g", culture) : local.ToString("D", culture);
    }

    // MARK: - Account page

    public static Control Account(Shell shell, APIClient.SessionUser user, APIClient.Access? access)
    {
        var email = UI.Row(L.Get("email"), user.Email);
        // The holder starts with only the email from the session so the page renders at once, and
        // LoadProfileAsync later replaces its Content.
        var holder = new ContentControl { Content = UI.Section(null, null, null, email) };
        // The task is discarded on purpose. LoadProfileAsync catches its own exceptions and writes
        // them into the holder, so nothing escapes unobserved.
        _ = LoadProfileAsync(holder, user);

        // An empty Panel keeps a slot in the page layout when there is no access information, so
        // no plan section is drawn.
        Control planSection = new Panel();
        if (access != null)
        {
            var statusRows = new List<Control>();
            var planLabel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(16, 12),
                Children =
                {
                    UI.Text(PlanText.Title(access), 15),
                    UI.Secondary(PlanText.Detail(access))
                }
            };
            statusRows.Add(planLabel);
            // A "paid" state offers buying more. Any other state, including unexpected strings,
            // falls back to the pass or subscription prompt.
            statusRows.Add(UI.Row(L.Get(access.State == "paid" ? "plan_buy_more" : "plan_get_pass_or_subscribe"), null,
                "M15.58,16.8L12,14.5L8.42,16.8L9.5,12.68L6.21,10L10.46,9.74L12,5.8L13.54,9.74L17.79,10L14.5,12.68M20,12C20,10.89 20.9,10 22,10V6C22,4.89 21.1,4 20,4H4A2,2 0 0,0 2,6V10C3.11,10 4,10.9 4,12A2,2 0 0,1 2,14V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V14A2,2 0 0,1 20,12Z",
                chevron: true, onClick: shell.Buy));
            // The manage row appears only for web-store subscriptions in one of the three listed
            // statuses. Other stores or statuses get only the buy row.
            if (access.Subscription is { Store: "web",
                                        Status: "active" or "grace" or "billing_issue" })
            {
                statusRows.Add(UI.Row(L.Get("plan_manage_subscription"), null,
                    "M20,8H4V6H20M20,18H4V12H20M20,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V6C22,4.89 21.1,4 20,4Z",
                    chevron: true, onClick: shell.Access.OpenManageSubscription));
            }
            planSection = UI.Section(L.Get("plan"), L.Get("plan_buy_hint"), null, statusRows.ToArray());
        }

        // The sign-out row's enabled flag reads IsBusy once, when the page is built, so it does
        // not update while the page stays open.
        return UI.Page(L.Get("tab_account"), null, null,
            holder, planSection,
            UI.Group(
                UI.Row(L.Get("devices"), null,
                    "M21,16H3V4H21M21,2H3C1.89,2 1,2.89 1,4V16A2,2 0 0,0 3,18H10V20H8V22H16V20H14V18H21A2,2 0 0,0 23,16V4C23,2.89 22.1,2 21,2Z",
                    chevron: true, onClick: () => shell.Push(new DevicesPage(shell))),
                UI.Row(L.Get("change_password"), null,
                    "M7,14A2,2 0 0,1 5,12A2,2 0 0,1 7,10A2,2 0 0,1 9,12A2,2 0 0,1 7,14M12.65,10C11.83,7.67 9.61,6 7,6A6,6 0 0,0 1,12A6,6 0 0,0 7,18C9.61,18 11.83,16.33 12.65,14H17V18H21V14H23V10H12.65Z",
                    chevron: true, onClick: () => shell.Push(ChangePassword(shell)))
            ),
            UI.Group(
                UI.Row(L.Get("sign_out"), destructive: true,
                    enabled: !shell.Connection.IsBusy,
                    onClick: async () =>
                    {
                        // Logout runs only when the alert returns 0, the index of the first listed
                        // button (sign out). Cancel or any other result does nothing.
                        if (await shell.Alert(null, L.Get("sign_out_confirm"), 0,
                                [L.Get("sign_out"), L.Get("cancel")]) == 0)
                            await shell.Connection.Logout(shell.Auth);
                    })),
            UI.Section(null, L.Get("delete_account_footer"), null,
                UI.Row(L.Get("delete_account"), destructive: true,
                    onClick: () => shell.Push(DeleteAccount(shell))))
        );
    }

    // MARK: - Change password

    public static Control ChangePassword(Shell shell)
    {
        var current = UI.Field(L.Get("current_password"), true);
        var newPassword = UI.Field(L.Get("new_password"), true);
        var confirm = UI.Field(L.Get("confirm_new_password"), true);

        var footer = UI.Secondary(L.Get("change_password_footer"));
        var error = UI.Also(UI.ErrorText(""), t => t.IsVisible = false);
        // The save button is declared null before Validate because Validate refers to it. Validate
        // can run before the button exists, so it checks for null.
        Button? save = null;
        bool busy = false;

        void Validate()
        {
            string? note = null;
            // A mismatch between new and confirm takes priority over the same-as-current check.
            // The footer shows one note at a time and goes back to the default hint when both
            // checks pass.
            if (!string.IsNullOrEmpty(confirm.Text) && newPassword.Text != confirm.Text)
                note = L.Get("passwords_dont_match");
            else if (!string.IsNullOrEmpty(newPassword.Text) && newPassword.Text == current.Text)
                note = L.Get("error_same_password");

            footer.Text = note ?? L.Get("change_password_footer");
            footer.Foreground = note != null ? Brand.ErrorBrush : Brand.Current.SecondaryBrush;

            var proposed = newPassword.Text ?? "";
            // Saving needs a current password, at least 8 characters in the new one, an exact
            // confirm match and a change from the current one. For example, "abcdefgh" typed twice
            // with current "old" enables save, but "abcdefg" (7 characters) does not.
            if (save != null)
                save.IsEnabled = !busy && !string.IsNullOrEmpty(current.Text)
                                       && proposed.Length >= 8 && proposed == confirm.Text
                                       && proposed != current.Text;
        }

        async Task SubmitAsync()
        {
            // This guard stops a second submit while one is running, because the button is
            // disabled while busy is set.
            if (save == null || !save.IsEnabled) return;
            busy = true;
            error.IsVisible = false;
            // Validate is called after busy is set so the save button greys out for the length of
            // the request.
            Validate();
            try
            {
                // On success the alert is awaited before Pop, so the page closes only after it is
                // dismissed. Any exception keeps the page open and shows the message, and the
                // finally block clears busy and re-enables save for a retry.
                await APIClient.ChangePassword(current.Text ?? "", newPassword.Text ?? "");
                await shell.Alert(L.Get("password_changed_title"),
                                  L.Get("password_changed_message"), [L.Get("ok")]);
                shell.Pop();
            }
            catch (System.Exception e) { error.Text = ErrorMessage.Text(e); error.IsVisible = true; }
            finally { busy = false; Validate(); }
        }

        // The button is created after the local functions that use it. The Validate call below
        // then sets its first state, which is disabled because all fields are empty.
        save = UI.LinkButton(L.Get("save"), () => _ = SubmitAsync());

        foreach (var f in new[] { current, newPassword, confirm })
            f.TextChanged += (_, _) => Validate();
        Validate();

        return UI.Page(L.Get("change_password"), () => shell.Pop(),
            save,
            current,
            new StackPanel
            {
                Spacing = 8,
                Children = { newPassword, confirm, UI.Also(footer, f => f.Margin = new Thickness(4, 0)) }
            },
            error);
    }

    // MARK: - Set new password (forced, after temporary password)

    public static Control TemporaryPassword(Shell shell)
    {
        // When the shell still has the temporary password, it is used as the current password and
        // the typed field is hidden, so the user only picks the new one.
        var remembered = shell.Auth.TemporaryPassword;
        var typed = UI.Field(L.Get("temporary_password"), true);
        var newPassword = UI.Field(L.Get("new_password"), true);
        var confirm = UI.Field(L.Get("confirm_new_password"), true);

        var footer = UI.Secondary(L.Get("at_least_8_characters"));
        var error = UI.Also(UI.ErrorText(""), t => t.IsVisible = false);
        Button? save = null;
        bool busy = false;

        void Validate()
        {
            // The remembered value wins over the typed one. SubmitAsync uses the same order, so
            // validation and the request always compare against the same password.
            var currentPassword = remembered ?? typed.Text ?? "";
            string? note = null;
            if (!string.IsNullOrEmpty(confirm.Text) && newPassword.Text != confirm.Text)
                note = L.Get("passwords_dont_match");
            else if (!string.IsNullOrEmpty(newPassword.Text) && newPassword.Text == currentPassword)
                note = L.Get("error_same_as_temp_password");

            footer.Text = note ?? L.Get("at_least_8_characters");
            footer.Foreground = note != null ? Brand.ErrorBrush : Brand.Current.SecondaryBrush;

            var proposed = newPassword.Text ?? "";
            if (save != null)
                save.IsEnabled = !busy && currentPassword.Length > 0
                                       && proposed.Length >= 8 && proposed == confirm.Text
                                       && proposed != currentPassword;
        }

        async Task SubmitAsync()
        {
            if (save == null || !save.IsEnabled) return;
            busy = true;
            error.IsVisible = false;
            Validate();
            try
            {
                await APIClient.ChangePassword(remembered ?? typed.Text ?? "", newPassword.Text ?? "");
            }
            catch (System.Exception e)
            {
                // The server code INVALID_PASSWORD gets a message specific to temporary passwords.
                // Every other failure uses the generic error text.
                error.Text = e is APIClient.APIException a && a.ServerCode == "INVALID_PASSWORD"
                    ? L.Get("error_invalid_temp_password")
                    : ErrorMessage.Text(e);
                error.IsVisible = true;
            }
            finally { busy = false; Validate(); }
        }

        save = UI.LinkButton(L.Get("save"), () => _ = SubmitAsync());

        foreach (var f in new[] { typed, newPassword, confirm })
            f.TextChanged += (_, _) => Validate();
        Validate();

        // Visibility is set after the first Validate, which has already used the remembered
        // password when one exists.
        typed.IsVisible = remembered == null;

        return UI.Page(L.Get("set_new_password_title"), null,
            save,
            UI.Text(L.Get("set_new_password_intro")),
            typed,
            new StackPanel
            {
                Spacing = 8,
                Children = { newPassword, confirm, UI.Also(footer, f => f.Margin = new Thickness(4, 0)) }
            },
            error,
            UI.Group(UI.Row(L.Get("sign_out"), destructive: true,
                onClick: () => shell.Connection.Logout(shell.Auth)))
        );
    }

    // MARK: - Delete account

    public static Control DeleteAccount(Shell shell)
    {
        var password = UI.Field(L.Get("password"), true);
        var error = UI.Also(UI.ErrorText(""), t => t.IsVisible = false);
        // The current row is kept in this field so the TextChanged handler can tell whether a
        // progress bar (busy) or the clickable row is showing.
        Control? deleteRow = null;
        var rowHolder = new ContentControl();

        void SetBusy(bool busy)
        {
            // Each call builds a new control instead of toggling the old one. The delete row is
            // enabled only while the password field has text.
            deleteRow = busy
                ? new ProgressBar { IsIndeterminate = true, Margin = new Thickness(16, 18),
                                    HorizontalAlignment = HorizontalAlignment.Stretch }
                : UI.Row(L.Get("delete_account"), destructive: true,
                    enabled: !string.IsNullOrEmpty(password.Text),
                    onClick: () => _ = DeletePromptAsync());
            // The row is wrapped in a Group and swapped into the holder. The holder's position in
            // the page never changes.
            rowHolder.Content = UI.Group(deleteRow);
        }

        async Task DeletePromptAsync()
        {
            var confirmed = await shell.Alert(null, L.Get("delete_account_confirm"), 0,
                                              [L.Get("delete_account"), L.Get("cancel")]);
            // Any result other than 0 (cancel) leaves the page unchanged.
            if (confirmed != 0) return;

            SetBusy(true);
            error.IsVisible = false;
            try
            {
                // After success the progress bar stays, because no code here resets it.
                await shell.Connection.DeleteAccount(password.Text ?? "", shell.Auth);
            }
            catch (System.Exception e)
            {
                error.Text = ErrorMessage.Text(e);
                error.IsVisible = true;
                // Rebuilding the row on failure turns the progress bar back into a usable button,
                // so the user can correct the password and retry.
                SetBusy(false);
            }
        }

        // Each keystroke rebuilds the row, so its enabled state follows whether the password is
        // empty. While a delete is running the progress bar stays.
        password.TextChanged += (_, _) => { if (deleteRow is not ProgressBar) SetBusy(false); };
        // This first build gives a disabled row, because the password field starts empty.
        SetBusy(false);

        return UI.Page(L.Get("delete_account"), () => shell.Pop(), null,
            UI.Group(UI.Also(new Border { Padding = new Thickness(16) },
                b => b.Child = UI.Text(L.Get("delete_account_warning")))),
            new StackPanel
            {
                Spacing = 8,
                Children = { password, UI.Also(UI.Secondary(L.Get("enter_password_to_confirm")),
                                              t => t.Margin = new Thickness(4, 0)) }
            },
            error,
            rowHolder
        );
    }

    /// <summary>Replaces the profile section with the server's account details, adding a "Member since" row when
    /// the creation date can be read. On failure the email row stays, with the error as footer.</summary>
    private static async Task LoadProfileAsync(ContentControl holder, APIClient.SessionUser user)
    {
        try
        {
            var me = (await APIClient.FetchMe()).User;
            // Email comes from the fetched profile, not the session user, so a changed address on
            // the server is shown.
            var fixedRows = new List<Control> { UI.Row(L.Get("email"), me.Email) };
            // The member-since row is added only when the creation date parses. Otherwise the
            // section holds just the email.
            if (FormatIsoDate(me.CreatedAt) is { } memberSince)
                fixedRows.Add(UI.Row(L.Get("member_since"), memberSince));
            holder.Content = UI.Section(null, null, null, fixedRows.ToArray());
        }
        catch (System.Exception e)
        {
            // On failure the session email is kept and the error message becomes the section
            // footer.
            holder.Content = UI.Section(null, ErrorMessage.Text(e), null,
                UI.Row(L.Get("email"), user.Email));
        }
    }
}
