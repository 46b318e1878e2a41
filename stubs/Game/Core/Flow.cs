// Stand-in of the game's own assembly (not the real game): the FlowCanvas/NodeCanvas node bases the game's
// script nodes use (graphs, nodes, ports, flows) and the game's Flow_* script nodes of the core area.
using System;
using System.Collections.Generic;
using UnityEngine;
using LazyBearTechnology;

namespace NodeCanvas.Framework
{
    public class Graph : ScriptableObject
    {
        public Component agent;
    }

    public class Node
    {
        public Graph graph;
    }
}

namespace FlowCanvas
{
    public struct Flow
    {
        public int ticks;
    }

    public abstract class Port
    {
        public string name;
    }

    /// <summary>
    /// This stub keeps the value in the port and lets any code set it, also through the
    /// constructor; FlowCanvas's ValueInput instead reads its value from the output it is connected
    /// to, or from its serialized default when it has no connection.
    /// </summary>
    public class ValueInput<T> : Port
    {
        public T value { get; set; }

        public ValueInput() { }
        public ValueInput(T value) { this.value = value; }
    }

    public class FlowOutput : Port
    {
        public event Action<Flow> target;
        public int calls;

        /// <summary>
        /// Each call is counted in calls and then goes to every handler added to target, or to none
        /// if none was added; FlowCanvas's FlowOutput instead passes the flow on to the single flow
        /// input it is connected to.
        /// </summary>
        public void Call(Flow f)
        {
            calls++;
            target?.Invoke(f);
        }
    }

    public abstract class FlowNode : NodeCanvas.Framework.Node { }
}

namespace FlowCanvas.Nodes
{
    public abstract class FlowControlNode : FlowCanvas.FlowNode
    {
        public T GetComponentFromNode<T>() where T : Component =>
            graph != null && graph.agent != null ? graph.agent.GetComponent<T>() : null;
    }
}

namespace GK2.FlowCanvasNodes
{
    using FlowCanvas;
    using FlowCanvas.Nodes;

    public class Flow_GoToSleep : FlowControlNode
    {
        public FlowOutput onSlept = new FlowOutput();

        private void GoToSleep(Flow flow)
        {
            MainGame.PlayerData?.energySystem?.StartSleeping(() => onSlept.Call(flow), null, false, false, SleepAnimType.Bed, 1f);
        }
    }

    public class Flow_SetPlayerArmorState : FlowControlNode
    {
        public bool isEnabled;
        public bool withArmor;
        public bool withHelmet;
        public bool withSword;

        private void SetArmorState()
        {
            MainGame.PlayerController?.SetArmorView(isEnabled && withArmor, null, withHelmet);
        }
    }

    public class Flow_GoTo : FlowControlNode
    {
        private ValueInput<GDPointData> gdPointData = new ValueInput<GDPointData>();
        private ValueInput<string> gdPointId = new ValueInput<string>();
        private ValueInput<MovementType> navigation = new ValueInput<MovementType>();
        public bool movePlayer = true;
        public bool useGdDataInsteadId;
        public FlowOutput onArrived = new FlowOutput();

        private void GoTo(Flow flow)
        {
            onArrived.Call(flow);
        }
    }

    public class Flow_OnTimeOfDayEvent : FlowControlNode
    {
        private bool called;
        public FlowOutput onEvent = new FlowOutput();

        private void CheckCall()
        {
            if (called) return;
            called = true;
            onEvent.Call(new Flow());
        }
    }

    public class Flow_PlaySound : FlowControlNode
    {
        private ValueInput<string> soundId = new ValueInput<string>();
        public bool stop;

        private void PlaySound()
        {
            if (stop) LazyAudio.Stop(soundId.value);
            else LazyAudio.Play(soundId.value, false);
        }
    }

    public class Flow_PlaylistControl : FlowControlNode
    {
        public enum ControlType { Play, Pause, Unpause, Mute, Unmute, Stop, PlayNext, PlayTrack }
        // A story script's music step.
        internal static void Run(ControlType type, string playlist) =>
            new Flow_PlaylistControl { controlType = type, playlistId = new ValueInput<string>(playlist) }.Control();

        public ControlType controlType;
        private ValueInput<string> playlistId = new ValueInput<string>();
        private ValueInput<string> trackId = new ValueInput<string>();
        private ValueInput<float> duration = new ValueInput<float>();

        private void Control()
        {
            switch (controlType)
            {
                case ControlType.Play: LazyAudio.PlayPlaylist(playlistId.value, duration.value); break;
                case ControlType.Pause:
                case ControlType.Mute: LazyAudio.PausePlaylist(playlistId.value, duration.value); break;
                case ControlType.Unpause:
                case ControlType.Unmute: LazyAudio.UnPausePlaylist(playlistId.value, duration.value); break;
                case ControlType.Stop: LazyAudio.StopPlaylist(playlistId.value, duration.value); break;
                case ControlType.PlayNext: LazyAudio.PlayNextTrack(playlistId.value); break;
                case ControlType.PlayTrack: LazyAudio.PlayTrackInPlaylist(trackId.value, playlistId.value); break;
            }
        }
    }

    public class Flow_SpawnFX : FlowControlNode
    {
        private ValueInput<string> fxName = new ValueInput<string>();
        private ValueInput<Vector3> worldPos = new ValueInput<Vector3>();
        public static List<string> spawned = new List<string>();

        private void SpawnFX()
        {
            spawned.Add(fxName.value);
            new GameObject("FX " + fxName.value).transform.position = worldPos.value;
        }
    }

    public class Flow_DisableUI : FlowControlNode
    {
        private ValueInput<bool> enable = new ValueInput<bool>();

        private void DoFade()
        {
            GUIElements.Instance?.SetVisibilityState(enable.value);
        }
    }

    public class Flow_ShowSimpleTextWithIconNotification : FlowControlNode
    {
        private ValueInput<string> locale = new ValueInput<string>();
        private ValueInput<string> iconId = new ValueInput<string>();

        private void ShowWindow()
        {
            UINotificator.Instance?.ShowSimpleTextWithIconNotification(LLBase.L(locale.value), iconId.value);
        }
    }

    public class Flow_SleepFade : FlowControlNode
    {
        public enum FadeType { FadeIn, FadeOut }

        public FadeType fadeType;
        public SleepAnimType animType;
        private ValueInput<bool> instant = new ValueInput<bool>();

        private void DoSleepFade()
        {
            var fade = LazyUI.Get<UISleepFade>();
            if (fade == null) return;
            if (fadeType == FadeType.FadeIn) fade.FadeIn(null, default(FadeFlag), false, animType, instant.value);
            else fade.FadeOut(null, instant.value);
        }
    }
}

public class Flow_EnableLazyAnimationController : FlowCanvas.Nodes.FlowControlNode
{
    public bool isEnable;

    private void Toggle()
    {
        var controller = GetComponentFromNode<LazyAnimationController>();
        if (controller != null) controller.enabled = isEnable;
    }
}

public class Flow_SetTriggerToAnimator : FlowCanvas.Nodes.FlowControlNode
{
    public enum AnimatorType { NoSet, Body, Animator }

    public AnimatorType animatorType;
    public bool setState;
    private FlowCanvas.ValueInput<string> triggerName = new FlowCanvas.ValueInput<string>();
    private FlowCanvas.ValueInput<GameObject> gameObject = new FlowCanvas.ValueInput<GameObject>();
    private FlowCanvas.ValueInput<AnimationState> animationState = new FlowCanvas.ValueInput<AnimationState>();

    public void SetTrigger()
    {
        var go = gameObject.value;
        if (go == null) return;
        if (animatorType == AnimatorType.NoSet) return;
        if (animatorType == AnimatorType.Body)
        {
            var component = go.GetComponentInChildren<AnimationComponentBase>();
            if (component == null) return;
            if (setState) component.SetState(animationState.value);
            else component.SetTrigger(triggerName.value);
        }
        else
        {
            go.GetComponentInChildren<Animator>()?.SetTrigger(triggerName.value);
        }
    }
}

namespace LazyBearTechnology
{
    public class LazyAnimationController : MonoBehaviour { }
}
