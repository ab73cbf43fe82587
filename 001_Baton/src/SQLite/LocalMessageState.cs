/*
 * Send lifecycle of a locally stored chat message.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Baton.SQLite;

public enum LocalMessageState
{
    Synced,   // 已确认
    Sending,  // 本地待发送/待确认
    Failed    // 发送失败
}
