/*
 * The bundle of shared services most application services take in their constructor: storage,
 * authorization, the session, events, audit, settings, numbering, logging, the licence gate and
 * the clock, plus the money rounding and business-date helpers built on the live settings.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Common;

public sealed class ServiceCore(IDataStore store, IAuthorizationService auth, ISessionContext session,
    IEventBus events, IAuditService audit, ISettingsService settings, INumberingService numbers,
    IAppLogger log, ILicenseGate license, IClock clock)
{
    public IDataStore Store { get; } = store;
    public IAuthorizationService Auth { get; } = auth;
    public ISessionContext Session { get; } = session;
    /// <summary>The signed-in operator; throws Err.NotSignedIn when nobody is.</summary>
    public UserSession User => Session.Require();
    public IEventBus Events { get; } = events;
    public IAuditService Audit { get; } = audit;
    public ISettingsService Settings { get; } = settings;
    public INumberingService Numbers { get; } = numbers;
    public IAppLogger Log { get; } = log;
    public ILicenseGate License { get; } = license;
    public IClock Clock { get; } = clock;

    /// <summary>The live POS section, read on every call so a saved change applies at once.</summary>
    public PosSettings Pos => Settings.Current<PosSettings>();
    public int Decimals => Settings.Decimals;
    public decimal Round(decimal value) => Money.Round(value, Decimals);

    public DateOnly BusinessDate(DateTime at) => BusinessCalendar.DateOf(at, Pos.BusinessDayStartHour);
    public DateOnly BusinessDate() => BusinessDate(Clock.Now);
}
