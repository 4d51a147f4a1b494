/*
 * Describes art assets and how a crop of them is framed. GetUVRect looks up its ArtData through
 * ArtDatabase by the art name and turns a pixel crop (x, y, w) into a normalized UV Rect;
 * IntroData is plain data.
 */
using BrisaTec.Util;
using System;
using UnityEngine;



namespace BrisaTec.Ccg
{

  public class ArtData
  {
    public GUID Guid;
    public string name;
    public string artist;
    public string file;
    public float fullw;
    public float fullh;
  }


  public class FramingData
  {
    public GUID Guid;
    public string name;
    public string art;
    public float x;
    public float y;
    public float w;

    /// <summary>
    /// y is measured from the top of the art, and the result flips it to a bottom-origin UV.
    /// aspectRatio is width over height, so ratio below is height per unit of width.
    /// </summary>
    public Rect GetUVRect( Texture tex, float aspectRatio = 1.0f ) {

      float artwidth = 0;
      float artheight = 0;

      ArtData art = ArtDatabase.Instance.GetArtData( this.art );
      if ( art != null ) {
        // pow2 hiccup
        artwidth = art.fullw > 0 ? art.fullw : art.fullh > 0 ? XMath.GetPowerOfTwoCeiling( art.fullh ) : 0;
        artheight = art.fullh > 0 ? art.fullh : art.fullw > 0 ? XMath.GetPowerOfTwoCeiling( art.fullw ) : 0;
      }

      // someone didn't set the fullw, fullh variables where they should have: 'artheight' and 'artwidth' should NOT be 0 at this point
      if ( artwidth <= 0 || artheight <= 0 ) {
        XDebug.LogWarning( "Art data error on {0}: missing full width or height (possible streching).", this.art );
        artwidth = artwidth > 0 ? artwidth : tex.width; // fall back to the texture width
        artheight = artheight > 0 ? artheight : tex.height; // fall back to the texture height
      }

      // (x, y, w) are in pixels
      float _x = x;
      float _y = y;
      float _w = w;
      float _h;

      float ratio = aspectRatio;
      if ( ratio > 0.01f ) {
        ratio = 1 / ratio;
      }
      else {
        ratio = 1;
      }

      // A w of 0 takes the widest crop that fits both the right and bottom edges; with 1024x1024
      // art, x 100, y 200 and aspect 1, the widths are 924 and 824, so w = h = 824.
      if ( _w == 0 ) {
        float _w1 = artwidth - _x;
        float _w2 = Mathf.Ceil( ( artheight - _y ) / ratio );
        _w = Mathf.Min( _w1, _w2 );
        _h = XMath.Abs( _w ) * ratio;
      }
      else if ( aspectRatio < 0.01f ) {
        _h = artheight;
      }
      else {
        _h = XMath.Abs( _w ) * ratio;
      }

      // For the 824 example this gives (100/1024, 0, 824/1024, 824/1024).
      return new Rect( _x / artwidth, 1 - ( _y + _h ) / artheight, _w / artwidth, _h / artheight );
    }
  }


  public class IntroData
  {

    public GUID Portrait;
    public GUID IntroLeft;
    public GUID IntroRight;
    public bool FlipLeft;
    public bool FlipRight;
    public Vector2 Scale;
    public Vector2 LeftOffs;
    public Vector2 RightOffs;
  }
}
