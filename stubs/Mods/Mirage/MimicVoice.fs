// Stand-in for the Mirage mod: the voice that Mirage puts on an enemy.
module Mirage.Unity.MimicVoice

open System.Runtime.CompilerServices
open UnityEngine
open Mirage.Unity.AudioStream

/// Starts a phrase every Interval seconds and un-mutes its stream's source on every tick.
[<AllowNullLiteral>]
type MimicVoice() =
    inherit MonoBehaviour()
    [<DefaultValue>] val mutable audioStream : AudioStream
    [<DefaultValue>] val mutable private nextPhrase : float32
    static member Interval = 0.5f
    member this.Awake() =
        this.audioStream <- this.GetComponent<AudioStream>()
        if isNull this.audioStream then this.audioStream <- this.gameObject.AddComponent<AudioStream>()
    [<MethodImpl(MethodImplOptions.NoInlining)>]
    member this.FixedUpdate() =
        if Time.time >= this.nextPhrase then
            this.nextPhrase <- Time.time + MimicVoice.Interval
            this.audioStream.InitializeAudioReceiver()
        this.audioStream.AudioSource.mute <- false
