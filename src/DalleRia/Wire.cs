/*
 * Defines the JSON contract between the recorder and VelneRia, and the serializer settings used
 * for it and for files. Recording is the full stored record, RecordingRequest is what arrives to
 * schedule one, and RecordingInfo is the outward view built from a Recording. Property names are
 * fixed by JsonPropertyName, while Json.Options and Json.FileOptions supply the camel-case enum
 * strings and whole-second UTC dates, so serializer calls need one of them to produce this format.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalleRia
{
    /// <summary>
    /// One recording, exactly as VelneRia reads it. Don't rename or remove members: both applications
    /// must agree on this JSON.
    /// </summary>
    public sealed class Recording
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("channelName")] public string ChannelName { get; set; } = "";
        [JsonPropertyName("channelID")] public string ChannelId { get; set; } = "";
        [JsonPropertyName("streamURL")] public string StreamUrl { get; set; } = "";
        [JsonPropertyName("accountID")] public string? AccountId { get; set; }

        [JsonPropertyName("programStart")] public DateTimeOffset ProgramStart { get; set; }
        [JsonPropertyName("programEnd")] public DateTimeOffset ProgramEnd { get; set; }
        [JsonPropertyName("startDate")] public DateTimeOffset StartDate { get; set; }
        [JsonPropertyName("endDate")] public DateTimeOffset EndDate { get; set; }
        [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
        [JsonPropertyName("status")] public RecordingStatus Status { get; set; }
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("userAgent")] public string? UserAgent { get; set; }
        [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }

        /// <summary>
        /// Not serialized. True once the recording has left Scheduled and Waiting and has at least
        /// one byte, so Recording, Finished, Stopped, Interrupted and Failed all qualify when Bytes
        /// &gt; 0.
        /// </summary>
        [JsonIgnore]
        public bool IsPlayable => Status != RecordingStatus.Scheduled
            && Status != RecordingStatus.Waiting
            && Bytes > 0;

        /// <summary>
        /// Not serialized; true for the two states before any recording has begun.
        /// </summary>
        [JsonIgnore]
        public bool IsPending => Status is RecordingStatus.Scheduled or RecordingStatus.Waiting;

        /// <summary>
        /// Shallow copy. Every member is a value type or an immutable string, so the copy shares no
        /// mutable state with the original.
        /// </summary>
        public Recording Copy() => (Recording)MemberwiseClone();
    }

    /// <summary>Where a recording stands. Travels as a camel-case string ("scheduled", "waiting", ...).</summary>
    public enum RecordingStatus
    {
        /// <summary>
        /// Member names are the wire values: JsonStringEnumConverter camel-cases them, so Scheduled
        /// travels as "scheduled", and renaming a member changes what VelneRia receives.
        /// </summary>
        Scheduled,
        Waiting,
        Recording,
        Finished,
        Stopped,
        Interrupted,
        Failed,
    }

    /// <summary>A request to record one programme, as VelneRia sends it.</summary>
    public sealed class RecordingRequest
    {
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("channelName")] public string ChannelName { get; set; } = "";
        [JsonPropertyName("channelID")] public string ChannelId { get; set; } = "";
        [JsonPropertyName("streamURL")] public string StreamUrl { get; set; } = "";
        [JsonPropertyName("accountID")] public string? AccountId { get; set; }
        [JsonPropertyName("programStart")] public DateTimeOffset ProgramStart { get; set; }
        [JsonPropertyName("programEnd")] public DateTimeOffset ProgramEnd { get; set; }
        [JsonPropertyName("userAgent")] public string? UserAgent { get; set; }
    }

    /// <summary>
    /// Read-only view sent to VelneRia. It leaves out the stream URL and user agent, and adds a
    /// computed playability flag, the video path and, while the recording runs, the live playlist path.
    /// </summary>
    public sealed class RecordingInfo
    {
        /// <summary>
        /// Copies the shared fields, takes IsPlayable as it is evaluated at this moment, and builds
        /// VideoPath from the Id in uppercase hyphenated form: an Id of
        /// 0f8fad5b-d9cb-469f-a165-70867728950e gives
        /// /recordings/0F8FAD5B-D9CB-469F-A165-70867728950E.ts. LivePath is not set here; callers
        /// supply it with an object initializer.
        /// </summary>
        public RecordingInfo(Recording r)
        {
            Id = r.Id;
            Title = r.Title;
            ChannelName = r.ChannelName;
            ChannelId = r.ChannelId;
            AccountId = r.AccountId;
            ProgramStart = r.ProgramStart;
            ProgramEnd = r.ProgramEnd;
            StartDate = r.StartDate;
            EndDate = r.EndDate;
            Status = r.Status;
            Bytes = r.Bytes;
            ErrorMessage = r.ErrorMessage;
            IsPlayable = r.IsPlayable;
            VideoPath = "/recordings/" + r.Id.ToString("D").ToUpperInvariant() + ".ts";
        }

        [JsonPropertyName("id")] public Guid Id { get; }
        [JsonPropertyName("title")] public string Title { get; }
        [JsonPropertyName("channelName")] public string ChannelName { get; }
        [JsonPropertyName("channelID")] public string ChannelId { get; }
        [JsonPropertyName("accountID")] public string? AccountId { get; }
        [JsonPropertyName("programStart")] public DateTimeOffset ProgramStart { get; }
        [JsonPropertyName("programEnd")] public DateTimeOffset ProgramEnd { get; }
        [JsonPropertyName("startDate")] public DateTimeOffset StartDate { get; }
        [JsonPropertyName("endDate")] public DateTimeOffset EndDate { get; }
        [JsonPropertyName("status")] public RecordingStatus Status { get; }
        [JsonPropertyName("bytes")] public long Bytes { get; }
        [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; }
        [JsonPropertyName("isPlayable")] public bool IsPlayable { get; }
        [JsonPropertyName("videoPath")] public string VideoPath { get; }
        /// <summary>The live HLS playlist of a running recording once it has a segment; null otherwise.</summary>
        [JsonPropertyName("livePath")] public string? LivePath { get; init; }
    }

    /// <summary>
    /// Identity reported to VelneRia; Version and ComputerName stay empty unless set at creation.
    /// </summary>
    public sealed class RecorderInfo
    {
        [JsonPropertyName("name")] public string Name { get; init; } = "VelneRia Recorder";
        [JsonPropertyName("version")] public string Version { get; init; } = "";
        [JsonPropertyName("computerName")] public string ComputerName { get; init; } = "";
    }

    /// <summary>
    /// Carries a minute count; no range is checked here.
    /// </summary>
    public sealed class ExtendRequest
    {
        [JsonPropertyName("minutes")] public int Minutes { get; set; }
    }

    /// <summary>
    /// StatusCode stays null when no code is given.
    /// </summary>
    public sealed class RecorderException : Exception
    {
        public RecorderException(string message, int? statusCode = null) : base(message)
            => StatusCode = statusCode;

        public int? StatusCode { get; }
    }

    /// <summary>
    /// Serializer options for files and the wire: enums as camel-case strings, dates read as ISO 8601
    /// (UTC when no offset is given) and written in UTC with whole seconds.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Nulls are always written rather than omitted. Both option sets share the same converters
        /// and differ only in indentation.
        /// </summary>
        private static JsonSerializerOptions Create(bool indented) => new()
        {
            WriteIndented = indented,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase), new IsoSecondsDateConverter() }
        };

        /// <summary>
        /// Compact output for the wire; FileOptions writes the same content indented.
        /// </summary>
        public static readonly JsonSerializerOptions Options = Create(false);
        public static readonly JsonSerializerOptions FileOptions = Create(true);

        private sealed class IsoSecondsDateConverter : JsonConverter<DateTimeOffset>
        {
            /// <summary>
            /// A JSON null throws JsonException. Text without an offset is read as UTC, and text
            /// that cannot be parsed throws from DateTimeOffset.Parse.
            /// </summary>
            public override DateTimeOffset Read(
                ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => DateTimeOffset.Parse(reader.GetString()
                        ?? throw new JsonException("Missing date."),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

            /// <summary>
            /// Converts to UTC and drops any fraction of a second: a time of 12:30:45.678 at offset
            /// +02:00 is written with the time part 10:30:45Z.
            /// </summary>
            public override void Write(
                Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture));
        }
    }
}
