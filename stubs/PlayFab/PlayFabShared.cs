// Stand-in for the PlayFab SDK's shared types (PlayFab, PlayFab.Internal, PlayFab.Json): settings, errors, result base, and the component that hands answers back on a later frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlayFab
{
    public static class PlayFabSettings
    {
        public static string TitleId;
    }

    public enum PlayFabErrorCode
    {
        AccountNotFound,
        NotAuthenticated,
        LinkedAccountAlreadyClaimed,
        CloudScriptNotFound
    }

    public class PlayFabError
    {
        public int HttpCode;
        public PlayFabErrorCode Error;
        public string ErrorMessage;
    }

    public delegate void ErrorCallback(PlayFabError error);
}

namespace PlayFab.Internal
{
    public class PlayFabResultCommon
    {
    }

    // Answers reach the game from this component's Update on a later frame, as they come back from the network.
    internal class PlayFabHttp : MonoBehaviour
    {
        private static PlayFabHttp s_instance;
        private readonly Queue<Action> m_answers = new Queue<Action>();

        internal static void post(Action answer)
        {
            if (s_instance == null)
            {
                var holder = new GameObject("PlayFabHttp");
                DontDestroyOnLoad(holder);
                s_instance = holder.AddComponent<PlayFabHttp>();
            }
            s_instance.m_answers.Enqueue(answer);
        }

        private void Update()
        {
            for (int count = m_answers.Count; count > 0; count--)
                m_answers.Dequeue()();
        }
    }
}

namespace PlayFab.Json
{
    public static class JsonConvert
    {
        public static T DeserializeObject<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
