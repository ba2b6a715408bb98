/*
 * Displays the frame bytes most recently assigned to ImageBytes in an inner Image and discards
 * superseded updates. Each change copies the bytes, takes the next number from a shared counter
 * and passes both to the main thread. There the update is applied only if no later change has
 * taken a newer number in the meantime.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>Shows PNG frame bytes as an image; null or empty bytes clear the image.</summary>
public sealed class FramePreviewImage : ContentView
{
    public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(FramePreviewImage), Aspect.AspectFit, BindingMode.TwoWay, propertyChanged: OnAspectChanged);
    public static readonly BindableProperty ImageBytesProperty = BindableProperty.Create(nameof(ImageBytes), typeof(byte[]), typeof(FramePreviewImage), null, BindingMode.TwoWay, propertyChanged: OnImageBytesChanged);

    private readonly Image _image;
    /// <summary>
    /// Incremented atomically on every ImageBytes change; the highest number marks the only update
    /// still allowed to apply.
    /// </summary>
    private int _imageUpdateVersion;
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    public byte[] ImageBytes { get => (byte[])GetValue(ImageBytesProperty); set => SetValue(ImageBytesProperty, value); }

    public FramePreviewImage()
    {
        // Nothing has been set yet, so this picks up the AspectFit default; later changes reach
        // the image through OnAspectChanged.
        _image = new Image { Aspect = Aspect, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, BackgroundColor = Color.FromArgb("#1A1A1A") };
        Content = _image;
    }

    private static void OnAspectChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is FramePreviewImage control && newValue is Aspect aspect)
            control._image.Aspect = aspect;
    }

    private static async void OnImageBytesChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not FramePreviewImage control) return;
        // Copied so that changes the caller makes to its array after assigning it cannot alter the
        // image being shown.
        byte[] immutableBytes = (newValue as byte[])?.ToArray();
        int updateVersion = Interlocked.Increment(ref control._imageUpdateVersion);
        // The image must be updated on the main thread; property changes may arrive from other threads.
        if (MainThread.IsMainThread)
            await control.UpdateImageIfCurrentAsync(immutableBytes, updateVersion);
        else
            await MainThread.InvokeOnMainThreadAsync(() => control.UpdateImageIfCurrentAsync(immutableBytes, updateVersion));
    }

    private async Task UpdateImageAsync(byte[] bytes)
    {
        if (bytes is not { Length: > 0 })
        {
            _image.Source = null;
            return;
        }
        // The factory opens a new read-only stream over the same array on each call, so the source
        // can be loaded more than once.
        _image.Source = ImageSource.FromStream(() => new MemoryStream(bytes, writable: false));
    }

    /// <summary>Applies the bytes only if no newer update has been requested since this one started,
    /// so a stale image cannot replace a newer one.</summary>
    private async Task UpdateImageIfCurrentAsync(byte[] bytes, int updateVersion)
    {
        // For example, if changes A and B take numbers 1 and 2 before A reaches the main thread, A
        // compares 1 with 2 and returns, so only B is applied.
        if (updateVersion != Volatile.Read(ref _imageUpdateVersion)) return;
        await UpdateImageAsync(bytes);
        if (updateVersion != Volatile.Read(ref _imageUpdateVersion)) return;
    }
}
