using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace LandeNo.Screenshot.App;

/// <summary>Registers only cross-application triggers, never editing keys.</summary>
public sealed class Hotkeys:IDisposable
{
    readonly HwndSource source;
    readonly Action<int> action;
    [DllImport("user32.dll",SetLastError=true)]static extern bool RegisterHotKey(nint hwnd,int id,uint modifiers,uint key);
    [DllImport("user32.dll")]static extern bool UnregisterHotKey(nint hwnd,int id);
    readonly List<int> registered=[];

    public Hotkeys(nint handle,Action<int> action)
    {
        source=HwndSource.FromHwnd(handle)!;
        this.action=action;
        source.AddHook(Hook);
    }

    /// <summary>Attempts to install IDs 410...413; returns false without leaving a partial set.</summary>
    public bool Enable()
    {
        // Clearing first stops a repeat Enable failing on IDs it already holds.
        Disable();
        // Virtual keys for 2, 3, 4 and 5; 0x4003 is Ctrl+Alt without auto-repeat.
        uint[] keys={0x32,0x33,0x34,0x35};
        for(int i=0;i<keys.Length;i++)
        {
            // On the first refused key, those already taken are released, so it is all four or
            // none.
            if(!RegisterHotKey(source.Handle,410+i,0x4003,keys[i])){Disable();return false;}
            registered.Add(410+i);
        }
        return true;
    }
    public bool MultiRegionRegistered=>registered.Contains(413);
    public void Disable()
    {
        foreach(var id in registered)UnregisterHotKey(source.Handle,id);
        registered.Clear();
    }
    nint Hook(nint hwnd,int message,nint wParam,nint lParam,ref bool handled)
    {
        const int HotKey=0x0312;
        // The action gets 0 to 3: region, window, scrolling, multi-region.
        if(message==HotKey&&registered.Contains((int)wParam)){handled=true;action((int)wParam-410);}
        return 0;
    }
    public void Dispose(){Disable();source.RemoveHook(Hook);}
}
