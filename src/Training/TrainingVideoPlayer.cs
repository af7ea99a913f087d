using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Training;

/// <summary>
/// Plays a step's tour clips one after another, in a loop, through the recording player. Clips are
/// looked up in Assets/Training beside the app; when none of them is there the player hides itself
/// and raises VideoUnavailable.
/// </summary>
public sealed class TrainingVideoPlayer : UserControl, IDisposable
{
    private readonly RecordingVideoPlayer _player = new();
    private IReadOnlyList<string> _clips = Array.Empty<string>();
    private int _clipIndex;

    public TrainingVideoPlayer()
    {
        Content = _player;
        _player.PlaybackStateChanged += state =>
        {
            if (state == RecordingVideoPlaybackState.Ended && _clips.Count > 0)
            {
                _clipIndex = (_clipIndex + 1) % _clips.Count;
                _player.Open(_clips[_clipIndex]);
            }
            else if (state == RecordingVideoPlaybackState.Failed)
            {
                HideVideo();
                VideoUnavailable?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public event EventHandler? VideoUnavailable;

    public void ShowVideos(IReadOnlyList<string> videoAssetNames)
    {
        _clips = videoAssetNames
            .Select(name => Path.Combine(AppContext.BaseDirectory, "Assets", "Training", name))
            .Where(File.Exists)
            .ToList();
        _clipIndex = 0;
        if (_clips.Count == 0)
        {
            HideVideo();
            VideoUnavailable?.Invoke(this, EventArgs.Empty);
            return;
        }

        IsVisible = true;
        _player.Open(_clips[0]);
    }

    public void HideVideo()
    {
        _clips = Array.Empty<string>();
        _player.Clear();
        IsVisible = false;
    }

    public void Dispose() => _player.Dispose();
}
