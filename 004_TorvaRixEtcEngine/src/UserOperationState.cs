namespace TorvaRix.EtcEngine;

/// <summary>
/// State of an operation as the user sees it. The member names are printed as they are
/// (UserOperationDisplay.Entry writes state.ToString()), so they stay in Korean.
/// </summary>
public enum UserOperationState
{
    요청,
    시작,
    진행,
    확인대기,
    완료,
    부분성공,
    실패,
    중단,
    복구,
    거절,
    결과확인필요
}
