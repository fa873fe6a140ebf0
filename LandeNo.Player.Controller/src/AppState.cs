/*
 * Declares two enums for the controller: four playback modes for ordering the queue, and the
 * product event names.
 */
using LandeNo.Player.Protocol;

namespace LandeNo.Player.Controller;
public enum PlaybackMode { Sequential, RepeatQueue, RepeatOne, Shuffle }
public enum ProductEvent { install_success, first_launch, application_launch, active_day, update_success, update_failure, install_failure, crash, error, playback_started, queue_used, standard_mode_used, daily_mode_used, mini_mode_used }
