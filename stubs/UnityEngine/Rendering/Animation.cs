// Stand-in for Unity's Animator, AnimationClip and the Playables graph: playables keep their inputs, weights, speeds and times, and times advance each frame; no pose is computed.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the playable graph's bookkeeping without evaluating any animation. Every PlayableGraph
    /// copy points at one GraphState, which owns its nodes and outputs. Playable and output structs
    /// reach that state through handles that become invalid once the graph is destroyed, and calls
    /// on an invalid graph or playable throw. Play adds the graph to a static running list and
    /// subscribes Tick to the frame loop only the first time. From then on, each frame adds
    /// deltaTime times speed to every node's time until Destroy removes the graph. An output's
    /// source playable is recorded but never read.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
    }

    /// <summary>Clips come from model files, which are missing here: a clip made in code is empty (length 0, not looping).</summary>
    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool isLooping { get; internal set; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { GameTime = 1 }

    /// <summary>The graph's state, shared by every copy of the PlayableGraph struct.</summary>
    internal sealed class GraphState
    {
        static readonly List<GraphState> running = new List<GraphState>();
        static bool hooked;

        internal readonly string name;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<(string name, Animator target, PlayableNode source)> outputs = new List<(string, Animator, PlayableNode)>();
        internal bool destroyed, playing;

        internal GraphState(string name) { this.name = name; }

        internal void Play()
        {
            playing = true;
            if (!running.Contains(this)) running.Add(this);
            if (!hooked) { hooked = true; StandIn.Loop.FrameStarted += Tick; }
        }

        internal PlayableOutputHandle AddOutput(string name, Animator target)
        {
            outputs.Add((name, target, null));
            return new PlayableOutputHandle { graph = this, index = outputs.Count - 1 };
        }

        internal void Destroy()
        {
            destroyed = true;
            playing = false;
            running.Remove(this);
            foreach (var n in nodes) n.destroyed = true;
        }

        /// <summary>Advances each playing graph's playables by the frame's (game time) step times their speed.</summary>
        static void Tick()
        {
            foreach (var g in running)
                foreach (var n in g.nodes) n.time += Time.deltaTime * n.speed;
        }
    }

    internal sealed class PlayableNode
    {
        internal readonly GraphState graph;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal double time, speed = 1;
        internal bool destroyed;
        internal AnimationClip clip;
        internal bool applyFootIK = true;

        internal PlayableNode(GraphState graph, int inputCount)
        {
            this.graph = graph;
            graph.nodes.Add(this);
            SetInputCount(inputCount);
        }

        internal void SetInputCount(int count)
        {
            count = Math.Max(0, count);
            while (inputs.Count > count) { inputs.RemoveAt(inputs.Count - 1); weights.RemoveAt(weights.Count - 1); }
            while (inputs.Count < count) { inputs.Add(null); weights.Add(0f); }
        }
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;

        internal PlayableHandle(PlayableNode node) { this.node = node; }
        internal bool IsValid() => node != null && !node.destroyed;
    }

    public struct PlayableOutputHandle
    {
        internal GraphState graph;
        internal int index;

        internal bool IsValid() => graph != null && !graph.destroyed;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    public struct PlayableGraph
    {
        internal GraphState state;

        public static PlayableGraph Create(string name) => new PlayableGraph { state = new GraphState(name) };

        public bool IsValid() => state != null && !state.destroyed;
        public void Play() { Check(); state.Play(); }
        public void Destroy() { Check(); state.Destroy(); }
        /// <summary>Graphs run in game time, the only mode the game asks for.</summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) { Check(); }

        /// <summary>Feeds source into destination's input port; false (with an error, as Unity logs) for a port out of range.</summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            Check();
            var src = source.GetHandle().node;
            var dst = destination.GetHandle().node;
            if (src == null || dst == null || src.destroyed || dst.destroyed)
            {
                Debug.LogError("Connecting invalid input");
                return false;
            }
            if (destinationInputPort < 0 || destinationInputPort >= dst.inputs.Count)
            {
                Debug.LogError($"Connecting to input port {destinationInputPort}, which is out of range");
                return false;
            }
            // Only the destination port is checked and used. sourceOutputPort is ignored in this
            // stub, while Unity uses it to pick which output of the source feeds the port.
            dst.inputs[destinationInputPort] = src;
            return true;
        }

        void Check()
        {
            if (!IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid: it was never created or has been destroyed.");
        }

        internal PlayableNode NewNode(int inputCount)
        {
            Check();
            return new PlayableNode(state, inputCount);
        }
    }

    public static class PlayableExtensions
    {
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).speed = value;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).time = value;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable => Node(playable).SetInputCount(value);

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = Node(playable);
            if (inputIndex >= 0 && inputIndex < n.weights.Count) n.weights[inputIndex] = weight;
        }

        static PlayableNode Node<U>(U playable) where U : struct, IPlayable
        {
            var h = playable.GetHandle();
            if (!h.IsValid()) throw new InvalidOperationException("The Playable is invalid. It has either been destroyed or was never created.");
            return h.node;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var h = output.GetHandle();
            if (!h.IsValid()) throw new InvalidOperationException("The PlayableOutput is invalid.");
            var o = h.graph.outputs[h.index];
            h.graph.outputs[h.index] = (o.name, o.target, value.GetHandle().node);
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var node = graph.NewNode(0);
            node.clip = clip;
            return new AnimationClipPlayable { handle = new PlayableHandle(node) };
        }

        public PlayableHandle GetHandle() => handle;
        public void SetApplyFootIK(bool value) { if (handle.IsValid()) handle.node.applyFootIK = value; }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle handle;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable { handle = new PlayableHandle(graph.NewNode(inputCount)) };

        public PlayableHandle GetHandle() => handle;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        PlayableOutputHandle handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid.");
            return new AnimationPlayableOutput { handle = graph.state.AddOutput(name, target) };
        }

        public PlayableOutputHandle GetHandle() => handle;
    }
}
