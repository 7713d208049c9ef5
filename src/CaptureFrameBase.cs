/*
 * Keeps one shared holder that snapshots native picture data into Unity textures and uploads them
 * on the render thread. Photograph asks the native side for the frame size and creates a BGRA32
 * texture of that size. It records the id as pending and hands the texture's native pointer to the
 * plugin. On each OnceFrameRender event, every pending id gets one plugin render event and is then
 * marked done. CreateTextureID supplies ids from 0 to 1023 that are not yet in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Lotus;
using UnityEngine;

public class CaptureFrameBase : ILotusEventHandler
{
    private static CaptureFrameBase _instance;

    public Texture2D _texture;
    /// <summary>
    /// Ids passed to Photograph, in call order, each with a flag telling whether its render event
    /// has been issued.
    /// </summary>
    public List<TexRenderData> _texIDs;
    /// <summary>
    /// Ids already handed out by CreateTextureID, checked so the same id is not returned twice
    /// before a reset.
    /// </summary>
    public Stack<int> _texID_Cache;
    private UnityEngine.Random _random;

    [DllImport("recognition-engine")]
    internal static extern float picture_texture_getDataSize(out int width, out int height);

    [DllImport("recognition-engine")]
    internal static extern void picture_texture_createTexturePtr(IntPtr texture, int texID, int w, int h);

    [DllImport("recognition-engine")]
    internal static extern IntPtr picture_texture_getRenderFun();

    public static CaptureFrameBase Instance()
    {
        if (_instance == null)
        {
            _instance = new CaptureFrameBase();
        }

        return _instance;
    }

    private CaptureFrameBase()
    {
        _texture = null;
        _texIDs = new List<TexRenderData>();
        _texID_Cache = new Stack<int>();
        _random = new UnityEngine.Random();

        // Registering here means OnEvent starts receiving frame events as soon as Instance() first
        // creates the object.
        LotusEventCenterBase.Instance().Register(this);
    }

    public IntPtr RenderFunCallback()
    {
        return picture_texture_getRenderFun();
    }

    public void OnEvent(LotusEvent state, int data)
    {
        switch (state)
        {
            case LotusEvent.OnceFrameRender:

                for (int i = 0; i < _texIDs.Count; i++)
                {
                    if (!_texIDs[i].GetRenderState())
                    {
                        // The plugin function runs on Unity's render thread, with the texture id
                        // as its event id, so the native side knows which texture to fill.
                        GL.IssuePluginEvent(RenderFunCallback(), _texIDs[i].GetTexID());
                        // TexRenderData is a struct, so the list indexer returns a copy; the whole
                        // element is replaced to make the done flag stick.
                        _texIDs[i] = new TexRenderData(_texIDs[i].GetTexID(), true);
                    }
                }
                break;
        }
    }

    public void Photograph(int textureID)
    {
        int w = 0, h = 0;
        picture_texture_getDataSize(out w, out h);

        // _texture holds only the most recent capture; each call replaces it with a new texture
        // sized to the native frame.
        _texture = new Texture2D(w, h, TextureFormat.BGRA32, false);
        _texture.filterMode = FilterMode.Bilinear;
        _texture.Apply();

        // The id is queued before the pointer is registered, so the next OnceFrameRender issues
        // its render event.
        IDInList(textureID);
        picture_texture_createTexturePtr(_texture.GetNativeTexturePtr(), textureID, w, h);
    }

    /// <summary>
    /// Get a unique id.
    /// </summary>
    /// <returns>Int : id</returns>
    public int CreateTextureID()
    {
        int id;
        // Once all 1024 ids are taken, the cache keeps only the ids whose copy is still pending, so
        // the others are handed out again.
        if (_texID_Cache.Count >= 1024)
        {
            _texID_Cache = new Stack<int>(_texIDs.Where(t => !t.GetRenderState()).Select(t => t.GetTexID()));
        }
        do
        {
            // The integer Range excludes its upper bound, so ids fall in 0 to 1023; drawing
            // repeats until one is not in the cache.
            id = UnityEngine.Random.Range(0, 1024);
        } while (_texID_Cache.Contains(id));
        _texID_Cache.Push(id);
        return id;
    }

    private void IDInList(int texID)
    {
        _texIDs.Add(new TexRenderData(texID, false));
    }

    /// <summary>
    /// Pairs a texture id with its render state; it cannot be changed in place, so updates build a
    /// new value.
    /// </summary>
    public struct TexRenderData
    {
        private int _texID;
        private bool _isRender;

        public TexRenderData(int texID, bool isRender)
        {
            _texID = texID;
            _isRender = isRender;
        }

        public int GetTexID()
        {
            return _texID;
        }

        public bool GetRenderState()
        {
            return _isRender;
        }
    }
}
