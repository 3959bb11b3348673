/*
 * Resets a password in two steps: first an email address to which a code is requested, then a
 * six-digit code and a new password typed twice. The text fields and error line are created once,
 * and each Render rebuilds the page around them, so typed text survives the switch between steps.
 * `codeStep` chooses which step Render builds, and `submitting` blocks overlapping requests and
 * replaces the main button with a progress bar. After a code is sent, a one-second timer counts
 * down 60 seconds before the resend link is enabled, changing only that link. On success the shell
 * shows an alert, receives the email for prefill and pops the page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Sylavia.Shared;

namespace Sylavia.Views;

public sealed class ForgotPasswordPage : UserControl
{
    readonly Shell shell;
    readonly TextBox email;
    readonly TextBox code = UI.Field(L.Get("six_digit_code"));
    readonly TextBox newPassword = UI.Field(L.Get("new_password_hint"), password: true);
    readonly TextBox confirmPassword = UI.Field(L.Get("confirm_new_password"), password: true);
    /// <summary>
    /// Hidden until ShowError gets a non-null text.
    /// </summary>
    readonly TextBlock error = UI.Also(UI.ErrorText(""), t => t.IsVisible = false);
    readonly DispatcherTimer resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Null until the first code-step render; each render replaces it, so the timer always updates
    /// the link on screen.
    /// </summary>
    Button? resend;
    bool codeStep;
    bool submitting;
    /// <summary>
    /// Seconds left before a resend is allowed; the link is enabled only at 0.
    /// </summary>
    int resendRemaining;

    public ForgotPasswordPage(Shell shell, string? initialEmail)
    {
        this.shell = shell;
        email = UI.Field(L.Get("email"), text: initialEmail ?? "", onEnter: () => SendCode());

        code.TextChanged += (_, _) =>
        {
            // Keeps at most six digits and drops everything else, so pasting "12-34 567" becomes
            // "123456"; the assignment fires this handler again, which then finds nothing to
            // change.
            var digits = new string((code.Text ?? "").Where(char.IsDigit).Take(6).ToArray());
            if (digits != code.Text) code.Text = digits;
        };
        // Enter in the last field submits the reset.
        confirmPassword.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Confirm(); };

        resendTimer.Tick += (_, _) =>
        {
            // Decrements before the test: starting from 60, the sixtieth tick reaches 0 and stops
            // the timer.
            if (--resendRemaining <= 0) resendTimer.Stop();
            // Only the link changes: a whole render would take the focus from the field being
            // typed in.
            if (resend is null) return;
            ((TextBlock)resend.Content!).Text = resendRemaining > 0 ? L.Format("resend_in", resendRemaining) : L.Get("resend_code");
            resend.IsEnabled = resendRemaining == 0 && !submitting;
        };
        // Stops the ticks from updating a page that is no longer shown.
        DetachedFromVisualTree += (_, _) => resendTimer.Stop();

        Render();
    }

    /// <summary>
    /// The same trimmed, lower-cased address is used for validation, both requests, the code-sent
    /// text and the prefill.
    /// </summary>
    string TrimmedEmail => (email.Text ?? "").Trim().ToLowerInvariant();

    void Render()
    {
        // The shared fields and the error line are reused between renders, so take them out of
        // the page being replaced before the new one starts using them.
        foreach (Control field in (Control[])[email, code, newPassword, confirmPassword, error])
            if (field.Parent is Panel parent) parent.Children.Remove(field);

        var children = new System.Collections.Generic.List<Control>();
        if (!codeStep)
        {
            children.Add(new StackPanel { Spacing = 6, Children =
            {
                email,
                UI.Also(UI.Secondary(L.Get("forgot_email_footer")), t => t.Margin = new Thickness(4, 0)),
            }});
        }
        else
        {
            children.Add(new StackPanel { Spacing = 6, Children =
            {
                UI.Text(L.Format("code_sent_to", TrimmedEmail), 14, FontWeight.SemiBold, wrap: true),
                code,
                UI.Also(UI.Secondary(L.Get("code_footer")), t => t.Margin = new Thickness(4, 0)),
            }});
            children.Add(new StackPanel { Spacing = 8, Children =
            {
                newPassword,
                confirmPassword,
                UI.Also(UI.Secondary(L.Get("reset_footer")), t => t.Margin = new Thickness(4, 0)),
            }});
        }

        children.Add(error);
        if (submitting)
            children.Add(new ProgressBar { IsIndeterminate = true, Margin = new Thickness(0, 20) });
        else
            children.Add(UI.PrimaryButton(codeStep ? L.Get("reset_password") : L.Get("send_code"),
                () => { if (codeStep) Confirm(); else SendCode(); }));

        if (codeStep)
        {
            resend = UI.LinkButton(
                resendRemaining > 0 ? L.Format("resend_in", resendRemaining) : L.Get("resend_code"),
                () => SendCode());
            resend.IsEnabled = resendRemaining == 0 && !submitting;
            resend.HorizontalAlignment = HorizontalAlignment.Center;
            children.Add(resend);
        }

        Content = UI.Page(L.Get("forgot_password_title"), shell.Pop, null, children.ToArray());
    }

    /// <summary>
    /// Two server codes get dedicated messages; anything else, including exceptions that are not
    /// APIException and so give a null code, falls back to the general error text.
    /// </summary>
    string Message(Exception e) => (e as APIClient.APIException)?.ServerCode switch
    {
        "INVALID_OR_EXPIRED_CODE" => L.Get("code_invalid"),
        "TOO_MANY_ATTEMPTS" => L.Get("code_too_many_attempts"),
        _ => ErrorMessage.Text(e),
    };

    void ShowError(string? text)
    {
        error.Text = text ?? "";
        error.IsVisible = text != null;
    }

    async Task SendCode()
    {
        if (submitting) return;
        var address = TrimmedEmail;
        // A loose check that only requires both an '@' and a '.' somewhere, so "a@b" is rejected.
        if (!address.Contains('@') || !address.Contains('.'))
        {
            ShowError(L.Get("error_invalid_email"));
            return;
        }
        ShowError(null);
        submitting = true;
        Render();
        try
        {
            await APIClient.RequestPasswordReset(address);
            // Only a successful request enters or stays in the code step; a resend from that step
            // restarts the countdown at 60.
            codeStep = true;
            resendRemaining = 60;
            resendTimer.Start();
        }
        catch (Exception e)
        {
            ShowError(Message(e));
        }
        finally
        {
            submitting = false;
            // Brings the button back whether or not the request succeeded.
            Render();
        }
    }

    async Task Confirm()
    {
        if (submitting) return;
        var entered = (code.Text ?? "").Trim();
        var password = newPassword.Text ?? "";
        string? problem = null;
        // Checks run in order and only the first problem is shown: code length, then a password of
        // at least 8 characters, then a match.
        if (entered.Length != 6) problem = L.Get("enter_six_digit_code");
        else if (password.Length < 8) problem = L.Get("error_password_too_short");
        else if (password != confirmPassword.Text) problem = L.Get("passwords_dont_match");
        ShowError(problem);
        if (problem != null) return;

        submitting = true;
        Render();
        try
        {
            await APIClient.ConfirmPasswordReset(TrimmedEmail, entered, password);
            await shell.Alert(L.Get("password_reset_title"), L.Get("sign_in_with_new_password"), [L.Get("ok")]);
            // Set before Pop so the page returned to can fill in the address.
            shell.PrefillEmail = TrimmedEmail;
            shell.Pop();
        }
        catch (Exception e)
        {
            ShowError(Message(e));
        }
        finally
        {
            submitting = false;
            // Skips the render once the page has no parent, as after the successful Pop above.
            if (Parent != null) Render();
        }
    }
}
