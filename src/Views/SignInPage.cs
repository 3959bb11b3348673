using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Sylavia.Views;

/// <summary>
/// The account tab while signed out: the sign-in form, and the registration form reached from it.
/// The shell keeps one instance while signed out, so its fields survive the shell's rebuilds.
/// </summary>
public sealed class SignInPage : UserControl
{
    readonly Shell shell;
    readonly TextBox email = UI.Field(L.Get("email"));
    readonly TextBox password;
    readonly TextBox referral;
    readonly TextBlock error = UI.Also(UI.ErrorText(""), t => t.IsVisible = false);
    bool registering;
    bool busy;

    public SignInPage(Shell shell)
    {
        this.shell = shell;
        password = UI.Field(L.Get("password"), password: true, onEnter: () => _ = Submit());
        referral = UI.Field(L.Get("referral_code_optional"), onEnter: () => _ = Submit());
        Render();
    }

    public void Prefill(string address)
    {
        email.Text = address;
        password.Text = "";
        ShowSignIn();
    }

    public void ShowSignIn()
    {
        registering = false;
        ShowError(null);
        Render();
    }

    void Render()
    {
        // The fields are reused between renders, so they leave the page being replaced first.
        foreach (var field in new Control[] { email, password, referral, error })
            if (field.Parent is Panel parent) parent.Children.Remove(field);

        var fields = new StackPanel { Spacing = 8, Children = { email, password } };
        if (registering) fields.Children.Add(referral);
        fields.Children.Add(UI.Secondary(L.Get(registering ? "register_footer" : "sign_in_footer")).Also(t => t.Margin = new Thickness(4, 0)));

        var children = new List<Control>
        {
            UI.Logo(72, 16).Also(l => l.HorizontalAlignment = HorizontalAlignment.Center),
            fields,
            error,
            busy
                ? new ProgressBar { IsIndeterminate = true, Margin = new Thickness(0, 20) }
                : UI.PrimaryButton(L.Get(registering ? "create_account" : "sign_in"), () => _ = Submit()),
        };
        if (!registering)
            children.Add(UI.LinkButton(L.Get("forgot_password"),
                () => shell.Push(new ForgotPasswordPage(shell, email.Text))).Also(b => b.HorizontalAlignment = HorizontalAlignment.Center));
        children.Add(UI.LinkButton(L.Get(registering ? "have_account_sign_in" : "no_account_register"), () =>
        {
            registering = !registering;
            ShowError(null);
            Render();
        }).Also(b => b.HorizontalAlignment = HorizontalAlignment.Center));

        Content = UI.Page(L.Get(registering ? "create_account" : "sign_in"), null, null, children.ToArray());
    }

    void ShowError(string? text)
    {
        error.Text = text ?? "";
        error.IsVisible = text != null;
    }

    async Task Submit()
    {
        // Enter and the button can both get here.
        if (busy) return;
        busy = true;
        ShowError(null);
        Render();
        try
        {
            var address = (email.Text ?? "").Trim();
            if (registering) await shell.Auth.Register(address, password.Text ?? "", referral.Text?.Trim());
            else await shell.Auth.Login(address, password.Text ?? "");
            // Signed in: the shell puts the account page in this one's place.
        }
        catch (Exception e)
        {
            ShowError(ErrorMessage.Text(e));
        }
        finally
        {
            busy = false;
            Render();
        }
    }
}
