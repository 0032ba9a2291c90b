/*
 * Cognito token endpoint reply; field names match its JSON keys for JsonUtility.
 */
using System;

/// <summary>Cognito /oauth2/token の応答。</summary>
[Serializable]
public sealed class RM_CognitoTokenResponse
{
    public string access_token;
    public string id_token;
    public string refresh_token;
    public int expires_in;
}
