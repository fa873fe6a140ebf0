/*
 * An analytics event record whose fields describe an installation, an event, its code and the
 * platform.
 */
namespace LandeNo.Screenshot.App;
internal sealed record AnalyticsEvent(int schema,string policy,string product,string version,string installation_id,string event_id,string day,string @event,string code,string? platform,string os_major,string? country,string? currency);
