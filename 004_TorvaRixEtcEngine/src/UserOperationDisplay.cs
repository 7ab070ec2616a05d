/*
 * Turns operation times, durations, errors and raw diagnostic lines into short Korean user-facing
 * text, with every time converted to a fixed +9:00 offset. Entry builds pipe-separated log lines,
 * and SafeDetail masks credential values. ErrorMessage shows an exception's own message only when
 * it looks ready for users. DiagnosticSummary maps a line's leading status token to a state and a
 * fixed message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvaRix.EtcEngine;

public static class UserOperationDisplay
{
    /// <summary>
    /// Fixed +9 hour offset, with no daylight-saving adjustment.
    /// </summary>
    public static DateTimeOffset Korea(DateTimeOffset time) =>
        time.ToOffset(TimeSpan.FromHours(9));

    public static string DateHeader(DateTimeOffset time) =>
        Korea(time).ToString("yyyy년 M월 d일", CultureInfo.InvariantCulture) + " · 한국 시간";

    public static string TechnicalTime(DateTimeOffset time) =>
        Korea(time).ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses a twelve-hour clock in which hours 0 and 12 print as 12. Example: 15:04:05 UTC becomes
    /// 00:04:05 the next day in Korea and prints as 오전 12:04:05.
    /// </summary>
    public static string Entry(DateTimeOffset time, UserOperationState state, string message,
        bool includeDate = false) => (includeDate
            ? Korea(time).ToString("yyyy년 M월 d일 ", CultureInfo.InvariantCulture) : "") +
        ((Korea(time).Hour < 12 ? "오전 " : "오후 ") +
            ((Korea(time).Hour % 12 == 0 ? 12 : Korea(time).Hour % 12).ToString(CultureInfo.InvariantCulture)) +
            Korea(time).ToString(":mm:ss", CultureInfo.InvariantCulture)) +
        " | " + state + " | " + SingleLine(message);

    /// <summary>
    /// Control characters and Unicode line and paragraph separators become spaces, and '|' becomes
    /// the full-width '｜'. This keeps a message on one line and stops it from adding fields to the
    /// pipe-separated entry.
    /// </summary>
    private static string SingleLine(string text) => new(text.Select(c =>
        char.IsControl(c) || c is '\u2028' or '\u2029' ? ' ' : c == '|' ? '｜' : c).ToArray());

    public static string Duration(TimeSpan elapsed)
    {
        // Negative spans clamp to zero and fractions are dropped. Example: 3725.9 s gives 1 hour
        // (3725 / 3600), 2 minutes (125 / 60) and 5 seconds.
        var seconds = (long)Math.Max(0d, elapsed.TotalSeconds);
        if (seconds < 60)
            return $"{seconds}초";
        if (seconds < 3600)
            return $"{seconds / 60}분 {seconds % 60}초";
        return $"{seconds / 3600}시간 {seconds % 3600 / 60}분 {seconds % 60}초";
    }

    public static string SafeDetail(string text)
    {
        // The first pass handles a header with a scheme, so both words of "Authorization: Basic
        // abc" are masked together. Later passes cover key=value pairs with quoted or bare values,
        // lone bearer tokens, and a final catch-all. Example: password=abc becomes password="[숨김]"
        // and then password=[숨김].
        text = Regex.Replace(text,
            @"(?i)([""']?\bauthorization[""']?\s*[:=]\s*)[A-Za-z][\w-]*\s+[^\s,;""'}]+",
            @"$1""[숨김]""");
        text = Regex.Replace(text,
            @"(?i)([""']?\b(?:authorization|token|password|credential|secret|api[-_]?key)[""']?\s*[:=]\s*)(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'|[^\s,;}]+)",
            @"$1""[숨김]""");
        text = Regex.Replace(text, @"(?i)\bbearer\s+[^\s,;""}]+", "Bearer [숨김]");
        return Regex.Replace(text, @"(?i)\b(authorization|bearer|token|password|credential|secret|api[-_]?key)\s*[:=]?\s*(""[^""]*""|[^\s,;]+)",
            "$1=[숨김]");
    }

    public static string ErrorMessage(Exception error)
    {
        var text = SingleLine(SafeDetail(error.Message));
        // The exception's own text is kept only if it has no drive or UNC paths, URLs, braces,
        // identifier keywords, ETCC ids, 32-hex ids or GUIDs. It must also contain at least one
        // Hangul syllable and be under 220 characters.
        if (!Regex.IsMatch(text, @"[A-Za-z]:[\\/]|\\\\|https?://|\{|\b(commandId|attemptId|exitCode|stack)\b|\bETCC-[A-Za-z0-9-]+|\b[0-9a-f]{32}\b|\b[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\b",
                RegexOptions.IgnoreCase) &&
            Regex.IsMatch(text, "[가-힣]") && text.Length < 220) return text;
        // Subclasses take their base type's case: FileNotFoundException gets the IOException
        // message, and TaskCanceledException gets the cancellation message.
        return error switch
        {
            UnauthorizedAccessException => "권한이 거절되었습니다. 관리자 인증과 파일 접근 권한을 확인하세요.",
            OperationCanceledException => "대기를 중단했습니다. 이미 접수된 작업의 결과는 별도로 확인하세요.",
            System.Net.Http.HttpRequestException => "서버 응답을 확인하지 못했습니다. 연결과 서버 상태를 확인하세요.",
            IOException => "파일 읽기 또는 저장에 오류가 발생했습니다. 디스크 공간과 접근 권한을 확인하세요.",
            _ => "작업 결과를 확인하지 못했습니다. 자세히 보기에서 원인을 확인한 뒤 다시 진행하세요."
        };
    }

    public static (UserOperationState State, string Message) DiagnosticSummary(string raw)
    {
        var token = raw.Split(' ', 2)[0];
        if (token is "CORE_DOWNLOAD" or "PROGRESS")
        {
            // percent must be a whole space-delimited field with a value from 0 to 100. "PROGRESS
            // percent=150" or a missing percent falls through to the generic default.
            var match = Regex.Match(raw, @"(?:^| )percent=(\d{1,3})(?: |$)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var percent) && percent is >= 0 and <= 100)
                return (UserOperationState.진행,
                    $"설치 파일 수신 {percent}% · 파일 검증과 설치 결과는 별도로 확인합니다.");
        }
        // Unlisted tokens give the 확인대기 default, and so do INSTALLER_REPORT without
        // "registration-pending" and an empty line.
        return token switch
        {
            "UTILITY_STARTING" => (UserOperationState.요청, "유틸리티 실행을 요청했습니다. 실제 동작은 아직 확인하지 않았습니다."),
            "UTILITY_STARTED" => (UserOperationState.시작, "유틸리티 프로세스 시작을 확인했습니다. 실제 적용은 별도 확인이 필요합니다."),
            "UTILITY_EXITED" => (UserOperationState.확인대기, "유틸리티 프로세스 종료를 감지했습니다. 실제 적용 결과를 확인하세요."),
            "UTILITY_WAIT_TIMEOUT" or "UTILITY_EXIT_OBSERVE_FAILED" =>
                (UserOperationState.확인대기, "유틸리티 종료 결과를 확인하지 못했습니다. 프로그램과 상세 기록을 확인하세요."),
            "UTILITY_START_FAILED" or "UTILITY_EXECUTION_FAILED" =>
                (UserOperationState.실패, "유틸리티 실행 또는 실행 결과 확인에 오류가 발생했습니다. 상세 기록의 원인을 확인하세요."),
            "UPDATE_OK" => (UserOperationState.완료, "Agent 파일 교체와 로컬 준비 상태를 확인했습니다. 중앙 승인과 현장 동작은 별도 확인입니다."),
            "UPDATE_RECOVERY_OK" => (UserOperationState.복구, "기존 Agent 복구와 로컬 준비 상태를 확인했습니다. 현장 동작은 별도 확인입니다."),
            "UPDATE_REJECTED" => (UserOperationState.거절, "업데이트 경로가 허용되지 않아 교체하지 않았습니다. 설치 위치와 상세 기록을 확인하세요."),
            "GUI_HELPER_BEGIN" => (UserOperationState.시작, "코어 설치 준비를 시작했습니다. 설치 결과는 아직 확인하지 않았습니다."),
            "CORE_VERIFY" => (UserOperationState.진행, "수신 파일의 크기와 SHA-256을 검증하고 있습니다."),
            "CORE_REPLACE" => (UserOperationState.진행, "파일 검증을 마치고 기존 실행 파일의 교체와 Agent 준비 확인을 진행합니다."),
            "INSTALLER_REPORT" when raw.Contains("registration-pending", StringComparison.Ordinal) =>
                (UserOperationState.확인대기, "설치 결과는 로컬에 보존되어 있습니다. 중앙 장비 등록 후 보고를 다시 시도합니다."),
            "COMPLETE" => (UserOperationState.완료, "설치 절차 완료를 확인했습니다. Agent 실행 여부와 중앙 승인은 상세 기록에서 별도로 확인하세요."),
            "FAILED" => (UserOperationState.실패, "설치 절차에서 오류가 발생했습니다. 설치 기록의 원인과 현재 Agent 상태를 확인하세요."),
            "UPDATE_FAILED" or "UPDATE_FAILED_BEFORE_REPLACE" or "UPDATE_ROLLBACK_FAILED" =>
                (UserOperationState.실패, "Agent 업데이트 또는 복구에 실패했습니다. 현재 실행 상태와 상세 기록을 확인하세요."),
            _ => (UserOperationState.확인대기, "운영 상태를 기록했습니다. 이 기록만으로 작업 완료를 확정할 수 없습니다.")
        };
    }
}
