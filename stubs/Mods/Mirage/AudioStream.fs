// Stand-in for the Mirage mod: the audio stream that plays an enemy's imitated phrases.
module Mirage.Unity.AudioStream

open System.Runtime.CompilerServices
open UnityEngine

/// Plays the phrases of one voice through the AudioSource on its object.
[<AllowNullLiteral>]
type AudioStream() =
    inherit MonoBehaviour()
    let mutable source : AudioSource = null
    member this.AudioSource = source
    member this.Awake() =
        source <- this.GetComponent<AudioSource>()
        if isNull source then source <- this.gameObject.AddComponent<AudioSource>()
    /// Starts a phrase: the source plays it, un-muted.
    [<MethodImpl(MethodImplOptions.NoInlining)>]
    member this.InitializeAudioReceiver() =
        source.mute <- false
