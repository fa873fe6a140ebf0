/*
 * Names the analytics events, each with a fixed integer value.
 */
namespace LandeNo.Screenshot.App;

internal enum AnalyticsSignal
{
    install_success = 0,
    first_launch = 1,
    application_launch = 2,
    active_day = 3,
    crash = 4,
    error = 5,
}
