/*
 * Categories attached to log messages: flow control, access or error.
 */
namespace Models.Enum;

public enum LogType
{
    FlowControl,
    Access,
    Error
}
