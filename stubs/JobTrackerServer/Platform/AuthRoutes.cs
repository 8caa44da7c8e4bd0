using System.Text.Json;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Security;

namespace JobTracker.Server;

/// <summary>REST /auth/* (sign-in, refresh with rotation, registration with e-mail verification, password changes and recovery).</summary>
public static class AuthRoutes
{
    private static readonly JsonSerializerOptions Snake = new();
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(30), ResendDelay = TimeSpan.FromSeconds(60);
    private const int MaxAttempts = 5;

    public static void MapHttp(WebApplication app)
    {
        Post(app, "/auth/register", Register);
        Post(app, "/auth/verify-email", VerifyEmail);
        Post(app, "/auth/resend-email-verification", ResendVerification);
        Post(app, "/auth/cancel-registration", CancelRegistration);
        Post(app, "/auth/login", Login);
        Post(app, "/auth/refresh", Refresh);
        Post(app, "/auth/logout", Logout);
        Post(app, "/auth/revoke", Logout);
        Post(app, "/auth/forgot-password", ForgotPassword);
        Post(app, "/auth/verify-password-reset-code", VerifyResetCode);
        Post(app, "/auth/reset-password", ResetPassword);
        app.MapPost("/auth/change-password", async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            return RequestContext.RunHttp(http, ctx => ChangePassword(ctx, body));
        });
    }

    private static void Post(WebApplication app, string path, Func<ServerStore, Body, IResult> handler) =>
        app.MapPost(path, async (HttpContext http) =>
        {
            var body = await ReadAsync(http);
            var store = http.RequestServices.GetRequiredService<ServerStore>();
            lock (store.Sync) return handler(store, body);
        });

    /// <summary>A JSON body read with case-insensitive names (register sends DeviceId, the others deviceId).</summary>
    internal sealed class Body(JsonElement root)
    {
        public string Str(string name)
        {
            if (root.ValueKind != JsonValueKind.Object) return string.Empty;
            foreach (var p in root.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? string.Empty : string.Empty;
            return string.Empty;
        }

        public bool Flag(string name) =>
            root.ValueKind == JsonValueKind.Object && root.EnumerateObject()
                .Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.True);
    }

    private static async Task<Body> ReadAsync(HttpContext http)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(http.Request.Body);
            return new Body(doc.RootElement.Clone());
        }
        catch (JsonException)
        {
            return new Body(default);
        }
    }

    private static IResult Reply(object body, int status = 200) => Results.Json(body, Snake, statusCode: status);
    private static IResult Rejected(string message, int status = 400) => Reply(new { success = false, kind = 0, message }, status);

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 0 ? "***" : $"{email[0]}***{email[at..]}";
    }

    private static bool ValidEmail(string email) =>
        email.Length is > 2 and <= 254 && email.IndexOf('@') > 0 && email.IndexOf('@') < email.Length - 1 && !email.Any(char.IsWhiteSpace);

    private static string? PasswordProblem(string password) =>
        password.Length < 8 ? "Use a password of at least 8 characters." : password.Length > 256 ? "That password is too long." : null;

    private static IResult Continue(ServerStore store, Account account, string message)
    {
        var ticket = new EmailTicket
        {
            Ticket = Tokens.NewSecret(), AccountId = account.Id, Code = Tokens.NewCode(),
            ExpiresUtc = DateTime.UtcNow + TicketLifetime, ResendAvailableUtc = DateTime.UtcNow + ResendDelay
        };
        foreach (var old in store.EmailTickets.Values.Where(t => t.AccountId == account.Id).ToList()) store.EmailTickets.Remove(old.Ticket);
        store.EmailTickets[ticket.Ticket] = ticket;
        SendVerification(store, account, ticket);
        return ContinuationReply(account, ticket, message);
    }

    private static void SendVerification(ServerStore store, Account account, EmailTicket ticket) =>
        store.Mail.Send(account.Email, "Verify your JobTracker email",
            $"Hi {account.DisplayName},\nYour verification code is {ticket.Code}. It expires at {ticket.ExpiresUtc:u}.");

    private static IResult ContinuationReply(Account account, EmailTicket ticket, string message) => Reply(new
    {
        kind = 2, success = true, message, access_token = "", refresh_token = "",
        continuation = new
        {
            kind = 2, ticket = ticket.Ticket, masked_destination = Mask(account.Email),
            expires_utc = ticket.ExpiresUtc, resend_available_utc = ticket.ResendAvailableUtc
        }
    });

    /// <summary>Starts (or renews) the device's session and answers with a fresh token pair.</summary>
    private static IResult SignIn(ServerStore store, Account account, Body body, string message, DeviceSession? session = null)
    {
        var deviceId = body.Str("deviceId");
        if (string.IsNullOrWhiteSpace(deviceId)) return Rejected("This device could not be identified.");
        session ??= store.Sessions.Values.FirstOrDefault(s => s.AccountId == account.Id && s.DeviceId == deviceId && s.EndReason is null && s.ExpiresUtc > DateTime.UtcNow);
        if (session is null)
        {
            session = new DeviceSession { AccountId = account.Id, DeviceId = deviceId };
            store.Sessions[session.Id] = session;
        }
        if (body.Str("deviceName") is { Length: > 0 } name) session.DeviceName = name[..Math.Min(name.Length, 200)];
        var refresh = Tokens.NewSecret();
        session.RefreshTokenHash = Tokens.Hash(refresh);
        session.LastAuthenticatedUtc = DateTime.UtcNow;
        session.ExpiresUtc = DateTime.UtcNow + (body.Flag("rememberMe") ? TimeSpan.FromDays(30) : TimeSpan.FromDays(1));
        account.LastLoginUtc = DateTime.UtcNow;
        var (access, accessExpires) = store.Tokens.IssueAccessToken(account.Id, session.Id);
        return Reply(new
        {
            kind = 1, success = true, message, access_token = access, refresh_token = refresh,
            access_expires_at = accessExpires, refresh_expires_at = session.ExpiresUtc, continuation = (object?)null
        });
    }

    private static IResult Register(ServerStore store, Body body)
    {
        var email = body.Str("email").Trim();
        var name = body.Str("displayName").Trim();
        var password = body.Str("password");
        if (!ValidEmail(email)) return Rejected("Enter a valid email address.");
        if (name.Length is 0 or > 200) return Rejected("Enter your name (up to 200 characters).");
        if (PasswordProblem(password) is { } problem) return Rejected(problem);
        var account = store.FindAccount(email);
        if (account is not null && account.Status != AccountStatus.PendingVerification)
            return Rejected("An account with this email already exists. Sign in instead.", 409);
        if (account is null)
        {
            account = new Account { Email = email, DisplayName = name, PasswordHash = Tokens.HashPassword(password) };
            store.Accounts[account.Id] = account;
        }
        else
        {
            account.DisplayName = name;
            account.PasswordHash = Tokens.HashPassword(password);
        }
        return Continue(store, account, "Check your email for a verification code.");
    }

    private static EmailTicket? Ticket(ServerStore store, Body body) =>
        store.EmailTickets.TryGetValue(body.Str("ticket"), out var t) && t.ExpiresUtc > DateTime.UtcNow && store.Accounts.ContainsKey(t.AccountId) ? t : null;

    private static IResult VerifyEmail(ServerStore store, Body body)
    {
        if (Ticket(store, body) is not { } ticket) return Rejected("This verification has expired. Start again.");
        if (++ticket.Attempts > MaxAttempts)
        {
            store.EmailTickets.Remove(ticket.Ticket);
            return Rejected("Too many attempts. Start again.");
        }
        if (body.Str("code").Trim() != ticket.Code) return Rejected("That code is not correct.");
        store.EmailTickets.Remove(ticket.Ticket);
        var account = store.Accounts[ticket.AccountId];
        if (account.Status == AccountStatus.Disabled) return Rejected("This account is disabled.", 403);
        account.Status = AccountStatus.Active;
        return SignIn(store, account, body, "Email verified.");
    }

    private static IResult ResendVerification(ServerStore store, Body body)
    {
        if (Ticket(store, body) is not { } ticket) return Rejected("This verification has expired. Start again.");
        if (ticket.ResendAvailableUtc > DateTime.UtcNow)
            return Rejected($"Wait {(int)Math.Ceiling((ticket.ResendAvailableUtc - DateTime.UtcNow).TotalSeconds)} seconds before asking for another code.", 429);
        ticket.Code = Tokens.NewCode();
        ticket.Attempts = 0;
        ticket.ExpiresUtc = DateTime.UtcNow + TicketLifetime;
        ticket.ResendAvailableUtc = DateTime.UtcNow + ResendDelay;
        var account = store.Accounts[ticket.AccountId];
        SendVerification(store, account, ticket);
        return ContinuationReply(account, ticket, "We sent a new code.");
    }

    private static IResult CancelRegistration(ServerStore store, Body body)
    {
        if (!store.EmailTickets.Remove(body.Str("ticket"), out var ticket)) return Reply(new { success = true, message = "Nothing to cancel." });
        if (store.Accounts.TryGetValue(ticket.AccountId, out var account) && account.Status == AccountStatus.PendingVerification)
            store.Accounts.Remove(account.Id);
        return Reply(new { success = true, message = "Registration cancelled." });
    }

    private static IResult Login(ServerStore store, Body body)
    {
        var account = store.FindAccount(body.Str("subject"));
        if (account is null || !Tokens.VerifyPassword(body.Str("password"), account.PasswordHash))
            return Rejected("Email or password is incorrect.", 401);
        return account.Status switch
        {
            AccountStatus.Disabled => Rejected("This account is disabled.", 403),
            AccountStatus.PendingVerification => Continue(store, account, "Verify your email to finish signing in."),
            _ => SignIn(store, account, body, "Signed in.")
        };
    }

    private static DeviceSession? SessionOf(ServerStore store, Body body)
    {
        var hash = Tokens.Hash(body.Str("refreshToken"));
        var deviceId = body.Str("deviceId");
        return store.Sessions.Values.FirstOrDefault(s => s.RefreshTokenHash.Length > 0 && s.RefreshTokenHash == hash && s.DeviceId == deviceId);
    }

    private static IResult Refresh(ServerStore store, Body body)
    {
        var session = SessionOf(store, body);
        if (session is null || store.SessionEndReason(session.Id) is not null || !store.Accounts.TryGetValue(session.AccountId, out var account))
            return Rejected("Your login session has expired. Sign in again.", 401);
        if (account.Status != AccountStatus.Active) return Rejected("This account is disabled.", 403);
        return SignIn(store, account, body, "Session refreshed.", session);
    }

    private static IResult Logout(ServerStore store, Body body)
    {
        // The device signing out closes its own socket, so no close reason is pushed to it (it would read as a
        // sign-out from elsewhere).
        if (SessionOf(store, body) is { } session)
        {
            session.EndReason ??= DeviceSessionCloseReasons.Revoked;
            session.RefreshTokenHash = string.Empty;
        }
        return Reply(new { success = true, message = "Signed out." });
    }

    private static IResult ChangePassword(RequestContext ctx, Body body)
    {
        var account = ctx.Account;
        if (!Tokens.VerifyPassword(body.Str("currentPassword"), account.PasswordHash)) return Rejected("Your current password is not correct.");
        if (PasswordProblem(body.Str("newPassword")) is { } problem) return Rejected(problem);
        account.PasswordHash = Tokens.HashPassword(body.Str("newPassword"));
        foreach (var session in ctx.Store.Sessions.Values.Where(s => s.AccountId == account.Id && s.Id != ctx.DeviceSessionId && s.EndReason is null).ToList())
            ctx.Store.EndSession(ctx, session, DeviceSessionCloseReasons.PasswordChanged);
        return Reply(new { success = true, message = "Password changed. Your other devices were signed out." });
    }

    private static IResult ForgotPassword(ServerStore store, Body body)
    {
        const string message = "If an account uses that email, we sent it a code.";
        if (store.FindAccount(body.Str("identity")) is { Status: not AccountStatus.Disabled } account)
        {
            store.RecoveryCodes.RemoveAll(r => r.AccountId == account.Id);
            var code = new RecoveryCode { AccountId = account.Id, Code = Tokens.NewCode(), ExpiresUtc = DateTime.UtcNow + TicketLifetime };
            store.RecoveryCodes.Add(code);
            store.Mail.Send(account.Email, "Reset your JobTracker password",
                $"Hi {account.DisplayName},\nYour password reset code is {code.Code}. It expires at {code.ExpiresUtc:u}.");
        }
        return Reply(new { success = true, kind = 1, message, reset_ticket = (string?)null, expires_utc = DateTime.UtcNow + TicketLifetime,
            resend_available_utc = DateTime.UtcNow + ResendDelay });
    }

    private static IResult VerifyResetCode(ServerStore store, Body body)
    {
        var account = store.FindAccount(body.Str("identity"));
        var code = account is null ? null : store.RecoveryCodes.FirstOrDefault(r => r.AccountId == account.Id && r.ExpiresUtc > DateTime.UtcNow);
        if (code is null || ++code.Attempts > MaxAttempts) return Rejected("That code is not correct or has expired.");
        if (body.Str("code").Trim() != code.Code) return Rejected("That code is not correct or has expired.");
        code.ResetTicket = Tokens.NewSecret();
        return Reply(new { success = true, kind = 2, message = "Code accepted. Choose a new password.", reset_ticket = code.ResetTicket,
            expires_utc = code.ExpiresUtc, resend_available_utc = (DateTime?)null });
    }

    private static IResult ResetPassword(ServerStore store, Body body)
    {
        var ticket = body.Str("resetTicket");
        var code = store.RecoveryCodes.FirstOrDefault(r => r.ResetTicket is not null && r.ResetTicket == ticket && r.ExpiresUtc > DateTime.UtcNow);
        if (code is null || !store.Accounts.TryGetValue(code.AccountId, out var account)) return Rejected("This reset has expired. Start again.");
        if (PasswordProblem(body.Str("newPassword")) is { } problem) return Rejected(problem);
        account.PasswordHash = Tokens.HashPassword(body.Str("newPassword"));
        store.RecoveryCodes.Remove(code);
        foreach (var session in store.Sessions.Values.Where(s => s.AccountId == account.Id && s.EndReason is null).ToList())
            store.EndSession(null, session, DeviceSessionCloseReasons.PasswordReset);
        return Reply(new { success = true, kind = 3, message = "Your password was reset. Sign in with the new password.",
            reset_ticket = (string?)null, expires_utc = (DateTime?)null, resend_available_utc = (DateTime?)null });
    }
}
