using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace telveTia
{
    internal enum UpdateCheckStatus
    {
        UpToDate,
        Available,
        Forced,
        Failed,
    }
}
