using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuestHeim
{
  // Posted-notice version of the target's picture: black ink on the paper, the needed word above the picture, and
  // a hand-drawn tally of the count under it.
  internal static class Sketch
  {
    // Cached until Forget: the notice materials, the list icons, and readable copies of the game's icon textures.
    private static readonly Dictionary<String, Material> Made = new Dictionary<String, Material>();
    private static readonly Dictionary<Texture, Texture2D> Readable = new Dictionary<Texture, Texture2D>();
    private static readonly Dictionary<String, Sprite> Icons = new Dictionary<String, Sprite>();

    public static Material For( Contract c, ZNetScene scene, Heading heading )
    {
      var word = WordFor( c.Kind, heading );
      // Count and heading are in the key because both change the drawing.
      var key = ( (Int32)c.Kind ) + "|" + c.Target + "|" + c.Count + "|" + heading;
      if ( Made.TryGetValue( key, out var found ) ) return found;
      Material made = null;
      try
      {
        var icon = PictureOf( c, scene );
        if ( icon != null )
        {
          // The seed depends on kind only: a kind of 0 gives 31.7, and a kind of 2 gives 66.3.
          // Contracts of the same kind get the same noise.
          var mask = Draw( icon, c.Count, word, heading == Heading.Runes, 31.7f + (Int32)c.Kind * 17.3f );
          if ( mask != null )
          {
            var tex = Paper.Compose( "questheim_sketch_" + c.Target, SW, SH, 13.7f + (Int32)c.Kind * 41.3f,
                Paper.Ink( c.Kind ), ( x, y, u, v ) => mask[y * SW + x] );
            made = Paper.MaterialWith( scene, "questheim_sketch_" + c.Target, tex );
          }
        }
      }
      catch ( Exception e ) { Plugin.Log.LogWarning( "Sketching " + c.Target + ": " + e.Message ); }
      // Null results are cached as well, so a target with no picture, or one that failed, isn't
      // retried until Forget.
      Made[key] = made;
      return made;
    }

    public static void Forget()
    {
      Made.Clear();
      Icons.Clear();
      // Readable holds textures this class created, so they are destroyed. Made and Icons are only
      // emptied.
      foreach ( var t in Readable.Values ) if ( t != null ) UnityEngine.Object.Destroy( t );
      Readable.Clear();
    }

    // a line describing the target's picture and where it sits on its texture
    public static String PictureInfo( Contract c, ZNetScene scene )
    {
      var icon = PictureOf( c, scene );
      return icon == null ? "none" : String.Format( "{0}: rect {1}x{2} at {3},{4} on {5} {6}x{7}, sprite bounds {8}",
          icon.name, icon.textureRect.width, icon.textureRect.height, icon.textureRect.x, icon.textureRect.y,
          icon.texture.name, icon.texture.width, icon.texture.height, icon.bounds.size );
    }

    // The picture as an icon for the board's list, without the tally, cached per contract, heading and done state.
    public static Sprite IconFor( Contract c, ZNetScene scene, Heading heading, Boolean done )
    {
      var word = WordFor( c.Kind, heading );
      var key = ( (Int32)c.Kind ) + "|" + c.Target + "|" + heading + "|" + done;
      if ( Icons.TryGetValue( key, out var found ) ) return found;
      Sprite made = null;
      try
      {
        var icon = PictureOf( c, scene );
        var mask = icon != null ? Draw( icon, 0, word, heading == Heading.Runes, 31.7f + (Int32)c.Kind * 17.3f, forIcon: true ) : null;
        if ( mask != null )
        {
          var ink = Color.Lerp( Paper.Ink( c.Kind ), Color.black, c.Kind == Kind.Trophy ? 0.35f : 0.15f );
          var board = Paper.Compose( "questheim_sketch_icon_" + c.Target, SW, SH, 13.7f + (Int32)c.Kind * 41.3f,
              ink, ( x, y, u, v ) => mask[y * SW + x] );
          made = Paper.IconFromSheet( board, "questheim_sketch_icon_" + c.Target, c.Kind == Kind.Kill || c.Kind == Kind.Trophy, done );
          // Only the sprite is cached; the composed sheet is destroyed once IconFromSheet returns.
          UnityEngine.Object.Destroy( board );
        }
      }
      catch ( Exception e ) { Plugin.Log.LogWarning( "Sketching the icon of " + c.Target + ": " + e.Message ); }
      Icons[key] = made;
      return made;
    }

    private static String WordFor( Kind kind, Heading heading )
    {
      // Under the Bounty heading only kill contracts carry a word.
      if ( heading == Heading.Bounty ) return kind == Kind.Kill ? "BOUNTY" : null;
      if ( heading != Heading.Runes ) return null; // a clean picture carries no writing
      switch ( kind )
      {
        case Kind.Kill: return "BOUNTY";
        case Kind.Gather: return "NEEDED";
        case Kind.Trophy: return "PROOF";
        default: return "SUPPLY";
      }
    }

    private const Int32 SW = 240, SH = 304; // the sheet the notice is drawn on, in pixels

    // each rune is one or more polylines in a unit box (x 0..1, y 0..1)
    private static readonly Dictionary<Char, Single[][]> RuneGlyphs = new Dictionary<Char, Single[][]>
    {
      { 'W', new[]{ new[]{0.2f,0f,0.2f,1f}, new[]{0.2f,1f,0.85f,0.75f,0.2f,0.5f} } },
      { 'A', new[]{ new[]{0.2f,0f,0.2f,1f}, new[]{0.2f,1f,0.85f,0.72f}, new[]{0.2f,0.72f,0.85f,0.44f} } },
      { 'N', new[]{ new[]{0.5f,0f,0.5f,1f}, new[]{0.1f,0.68f,0.9f,0.38f} } },
      { 'T', new[]{ new[]{0.5f,0f,0.5f,1f}, new[]{0.05f,0.68f,0.5f,1f,0.95f,0.68f} } },
      { 'E', new[]{ new[]{0.05f,0f,0.05f,1f,0.5f,0.62f,0.95f,1f,0.95f,0f} } },
      { 'D', new[]{ new[]{0f,0f,0f,1f}, new[]{1f,0f,1f,1f}, new[]{0f,1f,1f,0f}, new[]{0f,0f,1f,1f} } },
      { 'P', new[]{ new[]{0.1f,0f,0.1f,1f}, new[]{0.1f,1f,0.55f,0.72f,0.95f,1f}, new[]{0.1f,0f,0.55f,0.28f,0.95f,0f} } },
      { 'R', new[]{ new[]{0.15f,0f,0.15f,1f,0.8f,0.78f,0.15f,0.55f,0.85f,0f} } },
      { 'O', new[]{ new[]{0.05f,0f,0.95f,0.62f,0.5f,1f,0.05f,0.62f,0.95f,0f} } },
      { 'F', new[]{ new[]{0.15f,0f,0.15f,1f}, new[]{0.15f,0.78f,0.9f,1f}, new[]{0.15f,0.52f,0.9f,0.76f} } },
      { 'S', new[]{ new[]{0.8f,1f,0.2f,0.66f,0.8f,0.34f,0.2f,0f} } },
      { 'U', new[]{ new[]{0.1f,0f,0.1f,1f,0.9f,0.68f,0.9f,0f} } },
      { 'L', new[]{ new[]{0.25f,0f,0.25f,1f,0.85f,0.68f} } },
      { 'Y', new[]{ new[]{0.5f,0f,0.5f,1f} } },
      { 'B', new[]{ new[]{0.2f,0f,0.2f,1f}, new[]{0.2f,1f,0.8f,0.75f,0.2f,0.5f,0.8f,0.25f,0.2f,0f} } },
    };

    // plain capitals and digits for the written word, as polylines in the same unit box
    private static readonly Dictionary<Char, Single[][]> Glyphs = new Dictionary<Char, Single[][]>
    {
      { 'A', new[]{ new[]{0f,0f,0.5f,1f,1f,0f}, new[]{0.24f,0.42f,0.76f,0.42f} } },
      { 'B', new[]{ new[]{0f,0f,0f,1f,0.75f,1f,0.95f,0.87f,0.95f,0.63f,0.75f,0.5f,0f,0.5f}, new[]{0.75f,0.5f,1f,0.37f,1f,0.13f,0.8f,0f,0f,0f} } },
      { 'C', new[]{ new[]{1f,0.85f,0.8f,1f,0.2f,1f,0f,0.8f,0f,0.2f,0.2f,0f,0.8f,0f,1f,0.15f} } },
      { 'D', new[]{ new[]{0f,0f,0f,1f,0.55f,1f,1f,0.72f,1f,0.28f,0.55f,0f,0f,0f} } },
      { 'E', new[]{ new[]{1f,1f,0f,1f,0f,0f,1f,0f}, new[]{0f,0.5f,0.7f,0.5f} } },
      { 'F', new[]{ new[]{1f,1f,0f,1f,0f,0f}, new[]{0f,0.5f,0.7f,0.5f} } },
      { 'G', new[]{ new[]{1f,0.85f,0.8f,1f,0.2f,1f,0f,0.8f,0f,0.2f,0.2f,0f,0.8f,0f,1f,0.2f,1f,0.45f,0.55f,0.45f} } },
      { 'H', new[]{ new[]{0f,0f,0f,1f}, new[]{1f,0f,1f,1f}, new[]{0f,0.5f,1f,0.5f} } },
      { 'I', new[]{ new[]{0.5f,0f,0.5f,1f} } },
      { 'L', new[]{ new[]{0f,1f,0f,0f,1f,0f} } },
      { 'N', new[]{ new[]{0f,0f,0f,1f,1f,0f,1f,1f} } },
      { 'O', new[]{ new[]{0.2f,0f,0f,0.2f,0f,0.8f,0.2f,1f,0.8f,1f,1f,0.8f,1f,0.2f,0.8f,0f,0.2f,0f} } },
      { 'P', new[]{ new[]{0f,0f,0f,1f,0.8f,1f,1f,0.85f,1f,0.6f,0.8f,0.45f,0f,0.45f} } },
      { 'R', new[]{ new[]{0f,0f,0f,1f,0.8f,1f,1f,0.85f,1f,0.6f,0.8f,0.45f,0f,0.45f}, new[]{0.45f,0.45f,1f,0f} } },
      { 'S', new[]{ new[]{1f,0.85f,0.8f,1f,0.2f,1f,0f,0.82f,0f,0.65f,0.2f,0.52f,0.8f,0.48f,1f,0.35f,1f,0.18f,0.8f,0f,0.2f,0f,0f,0.15f} } },
      { 'T', new[]{ new[]{0f,1f,1f,1f}, new[]{0.5f,1f,0.5f,0f} } },
      { 'U', new[]{ new[]{0f,1f,0f,0.2f,0.2f,0f,0.8f,0f,1f,0.2f,1f,1f} } },
      { 'V', new[]{ new[]{0f,1f,0.5f,0f,1f,1f} } },
      { 'W', new[]{ new[]{0f,1f,0.25f,0f,0.5f,0.6f,0.75f,0f,1f,1f} } },
      { 'Y', new[]{ new[]{0f,1f,0.5f,0.5f,1f,1f}, new[]{0.5f,0.5f,0.5f,0f} } },
      { 'x', new[]{ new[]{0f,0.62f,1f,0f}, new[]{0f,0f,1f,0.62f} } },
      { '0', new[]{ new[]{0.2f,0f,0f,0.2f,0f,0.8f,0.2f,1f,0.8f,1f,1f,0.8f,1f,0.2f,0.8f,0f,0.2f,0f} } },
      { '1', new[]{ new[]{0.1f,0.8f,0.6f,1f,0.6f,0f} } },
      { '2', new[]{ new[]{0f,0.8f,0.2f,1f,0.8f,1f,1f,0.8f,1f,0.6f,0f,0f,1f,0f} } },
      { '3', new[]{ new[]{0f,0.85f,0.2f,1f,0.8f,1f,1f,0.82f,1f,0.62f,0.75f,0.5f,1f,0.38f,1f,0.18f,0.8f,0f,0.2f,0f,0f,0.15f}, new[]{0.4f,0.5f,0.75f,0.5f} } },
      { '4', new[]{ new[]{0.8f,0f,0.8f,1f,0f,0.35f,1f,0.35f} } },
      { '5', new[]{ new[]{1f,1f,0.1f,1f,0f,0.55f,0.7f,0.6f,1f,0.4f,1f,0.18f,0.8f,0f,0.2f,0f,0f,0.15f} } },
      { '6', new[]{ new[]{0.9f,1f,0.3f,1f,0f,0.6f,0f,0.2f,0.2f,0f,0.8f,0f,1f,0.2f,1f,0.4f,0.8f,0.55f,0.2f,0.55f,0f,0.4f} } },
      { '7', new[]{ new[]{0f,1f,1f,1f,0.35f,0f} } },
      { '8', new[]{ new[]{0.2f,0.5f,0f,0.7f,0f,0.85f,0.2f,1f,0.8f,1f,1f,0.85f,1f,0.7f,0.8f,0.5f,0.2f,0.5f,0f,0.3f,0f,0.15f,0.2f,0f,0.8f,0f,1f,0.15f,1f,0.3f,0.8f,0.5f} } },
      { '9', new[]{ new[]{0.1f,0f,0.7f,0f,1f,0.4f,1f,0.8f,0.8f,1f,0.2f,1f,0f,0.8f,0f,0.6f,0.2f,0.45f,0.8f,0.45f,1f,0.6f} } },
    };

    // the picture of the target - a creature's trophy icon, or the item's own icon - or null when there is
    // nothing to draw
    private static Sprite PictureOf( Contract c, ZNetScene scene )
    {
      var prefab = scene != null ? scene.GetPrefab( c.Target ) : null;
      if ( prefab == null ) return null;
      if ( c.Kind == Kind.Kill )
      {
        // A creature is pictured by its first drop whose item is a trophy. Having no
        // CharacterDrop, or no trophy drop, gives null.
        foreach ( var drop in prefab.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>() )
        {
          var item = drop?.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
          if ( item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ) return IconOf( item );
        }
        return null;
      }
      return IconOf( prefab.GetComponent<ItemDrop>() );
    }

    private static Sprite IconOf( ItemDrop item )
    {
      var icons = item != null ? item.m_itemData.m_shared.m_icons : null;
      // Only the first icon is used.
      return icons != null && icons.Length > 0 ? icons[0] : null;
    }

    // The drawing as a coverage mask over the sheet, one value per pixel.
    private static Single[] Draw( Sprite icon, Int32 count, String word, Boolean runes, Single seed, Boolean forIcon = false )
    {
      var hasWord = word != null;
      var pic = Pixels( icon, out var iw, out var ih );
      if ( pic == null ) return null;
      var mask = new Single[SW * SH];

      // the picture, centred in a square box
      var side = forIcon ? (hasWord ? 0.74f : 0.86f) : (hasWord ? 0.6f : 0.66f); // box size, of the board's width
      // With a word, the picture is smaller and sits lower to leave room above. For a 0.6 notice,
      // the box is round(240 * 0.6) = 144 and its centre is at y = round(304 * 0.48) = 146.
      var boxY = forIcon ? (hasWord ? 0.40f : 0.48f) : (hasWord ? 0.48f : 0.56f);
      var box = Mathf.RoundToInt( SW * side );
      var cx = SW / 2;
      var cy = Mathf.RoundToInt( SH * boxY );
      DrawPicture( mask, pic, iw, ih, cx - box / 2, cy - box / 2, box, seed );

      if ( hasWord )
      {
        var wordY = Mathf.RoundToInt( SH * (forIcon ? 0.84f : 0.8f) );
        if ( runes ) Runes( mask, word, cx, wordY, forIcon ? 38f : 32f, seed );
        else Letters( mask, word, cx, wordY, forIcon ? 34f : 28f, seed );
      }

      // the tally: strokes in bundles of five
      if ( !forIcon ) Tally( mask, Math.Max( 1, count ), seed );
      return mask;
    }

    // The icon fitted into a square box and inked: its outline and colour edges, shading, a dash hatching in the
    // dark parts, and a ragged fade along the sides the source framed.
    private static void DrawPicture( Single[] mask, Color[] pic, Int32 iw, Int32 ih, Int32 x0, Int32 y0,
        Int32 box, Single seed )
    {
      var alphaBox = new Single[box * box]; // the source's alpha (0..1) inside the brick
      var luma = new Single[box * box]; // its luminance, 0..1
      var blackR = new Single[box * box]; // its colour, weighted by its alpha, by channel
      var blackG = new Single[box * box];
      var blackB = new Single[box * box];

      // Scaled by the longer side, so the whole source fits and the rest of the box stays empty. A
      // 64x32 icon in a 144 box gets fit 2.25, is shown 144x72, and has top 36.
      var fit = (Single)box / Mathf.Max( iw, ih ); // the whole source, like a sticker on the box
      var shownW = iw * fit;
      var shownH = ih * fit;
      var left = (box - shownW) / 2f;
      var top = (box - shownH) / 2f;

      // a side counts as framed when enough of the source's edge strip there is solid
      var stripW = Mathf.Max( 1, iw / 40 );
      var stripH = Mathf.Max( 1, ih / 40 );
      var leftFrame = HasContent( 0, 0, stripW, ih );
      var rightFrame = HasContent( iw - stripW, 0, iw, ih );
      var topFrame = HasContent( 0, 0, iw, stripH );
      var bottomFrame = HasContent( 0, ih - stripH, iw, ih );

      for ( var y = 0; y < box; y++ )
        for ( var x = 0; x < box; x++ )
        {
          var u = (x + 0.5f - left) / shownW;
          var v = (y + 0.5f - top) / shownH;
          var s = u < 0 || u > 1 || v < 0 || v > 1 ? new Color( 0, 0, 0, 0 ) : Sample( pic, iw, ih, u, v );
          var i = y * box + x;
          alphaBox[i] = s.a;
          // The colour is premultiplied by alpha, so transparent pixels count as black. Luma uses
          // the 0.30/0.59/0.11 weights.
          blackR[i] = s.r * s.a;
          blackG[i] = s.g * s.a;
          blackB[i] = s.b * s.a;
          luma[i] = 0.30f * blackR[i] + 0.59f * blackG[i] + 0.11f * blackB[i];
        }

      // the luminance averaged over a neighbourhood scaled to the box, for the deep shading
      var radius = Mathf.Max( 1, box / 40 );
      var deep = new Single[box * box];
      for ( var y = 0; y < box; y++ )
        for ( var x = 0; x < box; x++ )
        {
          var sum = 0f;
          var count = 0;
          for ( var dy = -radius; dy <= radius; dy++ )
            for ( var dx = -radius; dx <= radius; dx++ )
            {
              sum += At( luma, x + dx, y + dy );
              count++;
            }
          deep[y * box + x] = sum / count;
        }

      for ( var y = 0; y < box; y++ )
        for ( var x = 0; x < box; x++ )
        {
          var px = x0 + x;
          var py = y0 + y;
          if ( px < 0 || py < 0 || px >= SW || py >= SH ) continue;
          var art = alphaBox[y * box + x];

          // ink along the outline, and along the colour edges where the art is solid
          var core = Mathf.Clamp01( Edge( alphaBox, x, y ) * 1.1f );
          var fill = art > 0.4f ? Mathf.Clamp01( Mathf.Max( Edge( luma, x, y ) * 1.6f,
              Mathf.Max( Edge( blackR, x, y ), Edge( blackG, x, y ), Edge( blackB, x, y ) ) * 1.1f ) - 0.12f ) : 0; // lift, kill noise
          // deep shading - areas denser than their line
          var shade = art > 0.4f ? Mathf.Clamp01( (deep[y * box + x] - luma[y * box + x]) * 6f ) : 0;
          // the glancing-stroke dash, darkest in the source's own shadow
          var dash = art > 0.5f ? Mathf.Clamp01( 1f - luma[y * box + x] / Mathf.Max( art, 0.01f ) ) : 0;
          var dashOp = 0f;
          // Each later test overrides the one before. Every ninth diagonal is drawn above 0.4, and
          // two of every six above 0.62. Above 0.8, the opposite diagonal adds a cross-hatch where
          // it hits.
          if ( dash > 0.4f && Mod( x + y, 9 ) < 1 ) dashOp = 0.45f;
          if ( dash > 0.62f && Mod( x + y, 6 ) < 2 ) dashOp = 0.7f;
          if ( dash > 0.8f && Mod( x - y, 6 ) < 2 ) dashOp = 0.85f;
          // a faint tint wherever the art is
          var speck = art * 0.06f;

          var op = Mathf.Max( Mathf.Max( core, fill ), Mathf.Max( Mathf.Max( shade, dashOp ), speck ) );
          // The factor runs about 0.75 to 1.25, so op can pass 1; it is clamped when written.
          op *= 0.75f + 0.5f * Mathf.PerlinNoise( px * 0.15f + seed, py * 0.15f - seed ); // uneven ink

          // near a framed side the ink fades out raggedly
          var u = (x + 0.5f - left) / shownW;
          var v = (y + 0.5f - top) / shownH;
          var inside = 1f;
          if ( leftFrame ) inside = Mathf.Min( inside, u );
          if ( rightFrame ) inside = Mathf.Min( inside, 1f - u );
          if ( topFrame ) inside = Mathf.Min( inside, v );
          if ( bottomFrame ) inside = Mathf.Min( inside, 1f - v );
          // The fade covers only the last fifth of a framed side. Ink is gone at inside <= ragged
          // (0.01 to 0.07) and full 0.05 beyond that. Outside the fitted area inside is negative,
          // so op becomes 0.
          if ( inside < 0.2f )
          {
            var ragged = 0.01f + 0.06f * Mathf.PerlinNoise( x * 0.09f + seed * 3f, y * 0.09f - seed );
            op *= Mathf.Clamp01( (inside - ragged) / 0.05f );
          }

          var i = py * SW + px;
          // Taking the maximum keeps overlapping layers from adding up past full ink.
          mask[i] = Mathf.Max( mask[i], Mathf.Clamp01( op ) );
        }

      Boolean HasContent( Int32 fromX, Int32 fromY, Int32 toX, Int32 toY )
      {
        var solid = 0;
        var total = 0;
        for ( var y = fromY; y < toY; y++ )
          for ( var x = fromX; x < toX; x++ )
          {
            total++;
            if ( pic[y * iw + x].a > 0.5f ) solid++;
          }
        // For a one-pixel strip 64 long, at least 6 solid pixels are needed (more than 5.12).
        return total > 0 && solid > total * 0.08f; // a crop running past the art's edge, by a few solid pixels, isn't a frame
      }

      // a box pixel's value, clamped to the box's edge, so the derivative kernels stay edge-safe
      Single At( Single[] f, Int32 x, Int32 y )
      {
        return f[Mathf.Clamp( y, 0, box - 1 ) * box + Mathf.Clamp( x, 0, box - 1 )];
      }

      // |Sobel| at a box pixel - |dI|, the line strength
      Single Edge( Single[] f, Int32 x, Int32 y )
      {
        var gx = At( f, x + 1, y - 1 ) + 2 * At( f, x + 1, y ) + At( f, x + 1, y + 1 )
               - At( f, x - 1, y - 1 ) - 2 * At( f, x - 1, y ) - At( f, x - 1, y + 1 );
        var gy = At( f, x - 1, y + 1 ) + 2 * At( f, x, y + 1 ) + At( f, x + 1, y + 1 )
               - At( f, x - 1, y - 1 ) - 2 * At( f, x, y - 1 ) - At( f, x + 1, y - 1 );
        return Mathf.Sqrt( gx * gx + gy * gy );
      }
    }

    // The count as tallies: bundles of five - four verticals crossed by the fifth. The bundles are laid out in up
    // to four rows, scaled together to fit the notice under the picture.
    private static void Tally( Single[] mask, Int32 count, Single seed )
    {
      const Single left = 28.8f, right = 211.2f, top = 21.28f, bottom = 76f;
      var width = right - left;
      var height = bottom - top;
      const Single bundleWidth = 24f, bundleSpace = 14f, lineSpace = 10f;
      // Bundles are count / 5 rounded up: 12 gives 3.
      var bundles = (count + 4) / 5;

      var lines = 1;
      var scale = 0f;
      // Tries 1 to 4 stacked lines of bundles and keeps the one that draws largest. The 0.001
      // margin keeps fewer lines on a tie. For 100 (20 bundles), the scales are 0.241, 0.485,
      // 0.497 and 0.365, so 3 lines at 0.497 win. Small counts stay at scale 1.
      for ( var n = 1; n <= 4; n++ )
      {
        var perLine = (bundles + n - 1) / n;
        var usedW = perLine * bundleWidth + (perLine - 1) * bundleSpace + 10;
        var usedH = n * 30 + (n - 1) * lineSpace;
        var s = Mathf.Min( 1f, Mathf.Min( width / usedW, height / usedH ) );
        if ( s > scale + 0.001f )
        {
          scale = s;
          lines = n;
        }
      }
      var bundlesPerLine = (bundles + lines - 1) / lines;
      var strokeLen = 30 * scale;
      var strokeGap = 8 * scale;
      var bundleW = bundleWidth * scale;
      var between = bundleSpace * scale;
      var lineGap = lineSpace * scale;
      // The pen never thins below 0.6 of its full width.
      var penWidth = 2.6f * Mathf.Max( 0.6f, scale );
      var cx = 120f;
      var cy = (top + bottom) / 2f;

      // A fixed seed makes the wear the same every time a contract is drawn.
      var rnd = new System.Random( (Int32)(seed * 100) + count );
      for ( var i = 0; i < count; i++ )
      {
        var b = i / 5; // the bundle this one belongs to
        var inBundle = i % 5;
        var line = b / bundlesPerLine;
        var place = b % bundlesPerLine;
        // The last line may hold fewer bundles; it is centred on its own width.
        var inLine = Math.Min( bundlesPerLine, bundles - line * bundlesPerLine );
        var lineW = inLine * bundleW + (inLine - 1) * between;
        var bundleX = cx - lineW / 2f + place * (bundleW + between);
        var lineY = cy - strokeLen / 2f + ((lines - 1) / 2f - line) * (strokeLen + lineGap);
        if ( inBundle < 4 )
        {
          // one of the four - a hair off parallel
          var x = bundleX + inBundle * strokeGap;
          Stroke( mask, x + Wear( rnd ), lineY + Wear( rnd ), x + Wear( rnd ), lineY + strokeLen + Wear( rnd ), penWidth, seed + i );
        }
        else
        {
          // the fifth through the four
          Stroke( mask, bundleX - 5 * scale + Wear( rnd ), lineY + 6 * scale + Wear( rnd ), bundleX + bundleW + 5 * scale + Wear( rnd ), lineY + strokeLen - 6 * scale + Wear( rnd ), penWidth, seed + i );
        }
      }

      Single Wear( System.Random random )
      {
        // Shifts an end by up to 1.5 pixels at full scale.
        return ( (Single)random.NextDouble() * 3f - 1.5f ) * scale;
      }
    }

    // The needed word, drawn letter by letter in centreline pen. Every glyph's height is tall; 'x' is drawn at 0.7x
    // the width and 'I' and '1' at 0.5x. A letter with no glyph leaves its space blank.
    private static void Letters( Single[] mask, String word, Int32 cx, Int32 cy, Single tall, Single seed )
    {
      var wide = tall * 0.72f;
      var gap = tall * 0.24f;
      var total = 0f;
      // Centring needs the whole width first. "PROOF" at tall 28 spans 5 * 26.88 - 6.72 = 127.68,
      // starting at 56.16.
      foreach ( var ch in word ) total += (ch == 'x' ? wide * 0.7f : ch == 'I' || ch == '1' ? wide * 0.5f : wide) + gap;
      total -= gap;
      var left = cx - total / 2f;
      var y0 = cy - tall / 2f;
      for ( var i = 0; i < word.Length; i++ )
      {
        var ch = word[i];
        var w = ch == 'x' ? wide * 0.7f : ch == 'I' || ch == '1' ? wide * 0.5f : wide;
        if ( Glyphs.TryGetValue( ch, out var strokes ) )
          foreach ( var s in strokes )
            for ( var p = 0; p + 3 < s.Length; p += 2 )
            {
              // Shears the letter so its top leans right; at tall 28 the ends shift by plus or
              // minus 1.68.
              Vector2 V( Single u, Single v ) => new Vector2( left + u * w + (v - 0.5f) * tall * 0.12f, y0 + v * tall );
              var a = V( s[p], s[p + 1] );
              var b = V( s[p + 2], s[p + 3] );
              Stroke( mask, a.x, a.y, b.x, b.y, 3.2f, seed + i * 7 + p );
            }
        left += w + gap;
      }
    }

    // The needed word in thin runes, one box per letter; a letter with no rune leaves its box blank.
    private static void Runes( Single[] mask, String word, Int32 cx, Int32 cy, Single tall, Single seed )
    {
      var wide = tall * 0.5f;
      var gap = tall * 0.28f;
      // Every rune box is the same width: "NEEDED" at tall 32 spans 6 * 16 + 5 * 8.96 = 140.8.
      var total = word.Length * wide + (word.Length - 1) * gap;
      var left = cx - total / 2f;
      var y0 = cy - tall / 2f;
      for ( var i = 0; i < word.Length; i++ )
      {
        var x0 = left + i * (wide + gap);
        if ( !RuneGlyphs.TryGetValue( word[i], out var strokes ) ) continue;
        foreach ( var s in strokes )
          for ( var p = 0; p + 3 < s.Length; p += 2 )
          {
            Vector2 R( Single u, Single v ) => new Vector2( x0 + u * wide, y0 + v * tall );
            var a = R( s[p], s[p + 1] );
            var b = R( s[p + 2], s[p + 3] );
            Stroke( mask, a.x, a.y, b.x, b.y, 3.2f, seed + i * 11 + p );
          }
      }
    }

    /// <summary>
    /// The remainder is never negative, so x - y patterns keep repeating below zero: Mod(-1, 6) is
    /// 5.
    /// </summary>
    private static Int32 Mod( Int32 a, Int32 m )
    {
      return ( a % m + m ) % m;
    }

    private static Color Sample( Color[] pic, Int32 w, Int32 h, Single u, Single v )
    {
      // Pixel centres sit at half steps, and reads past the edge repeat the border pixel.
      var fx = u * w - 0.5f;
      var fy = v * h - 0.5f;
      var x0 = Mathf.FloorToInt( fx );
      var y0 = Mathf.FloorToInt( fy );
      var tx = fx - x0;
      var ty = fy - y0;
      var top = Color.Lerp( Px( x0, y0 ), Px( x0 + 1, y0 ), tx );
      var bot = Color.Lerp( Px( x0, y0 + 1 ), Px( x0 + 1, y0 + 1 ), tx );
      return Color.Lerp( top, bot, ty );

      Color Px( Int32 px, Int32 py )
      {
        return pic[Mathf.Clamp( py, 0, h - 1 ) * w + Mathf.Clamp( px, 0, w - 1 )];
      }
    }

    // The sprite's pixels, padded out to its full rect. The game's textures aren't readable, so each is copied
    // once through a render texture and kept.
    private static Color[] Pixels( Sprite sprite, out Int32 w, out Int32 h )
    {
      var rect = sprite.textureRect;
      var rw = Mathf.RoundToInt( rect.width );
      var rh = Mathf.RoundToInt( rect.height );
      // The out sizes are set before the early null return, as C# requires, and always describe
      // the full sprite rect rather than the packed rect.
      w = Mathf.Max( rw, Mathf.RoundToInt( sprite.rect.width ) );
      h = Mathf.Max( rh, Mathf.RoundToInt( sprite.rect.height ) );
      Texture source = sprite.texture;
      if ( source == null || rw <= 0 || rh <= 0 ) return null;
      // The game's textures can't be read directly, so the whole source is copied once through a
      // temporary render texture and kept in Readable, keyed by texture; sprites sharing one atlas
      // share one copy. ReadPixels reads from the active render texture, so it must be set after
      // the Blit.
      if ( !Readable.TryGetValue( source, out var readable ) || readable == null )
      {
        var rt = RenderTexture.GetTemporary( source.width, source.height, 0, RenderTextureFormat.ARGB32 );
        var previous = RenderTexture.active;
        try
        {
          Graphics.Blit( source, rt );
          RenderTexture.active = rt;
          readable = new Texture2D( source.width, source.height, TextureFormat.RGBA32, false );
          readable.ReadPixels( new Rect( 0f, 0f, source.width, source.height ), 0, 0 );
          readable.Apply( false );
          Readable[source] = readable;
        }
        finally
        {
          // Runs even when the copy throws, so the previous render target is restored and the
          // temporary texture is always released.
          RenderTexture.active = previous;
          RenderTexture.ReleaseTemporary( rt );
        }
      }
      var pixels = readable.GetPixels( Mathf.RoundToInt( rect.x ), Mathf.RoundToInt( rect.y ), rw, rh );
      if ( rw == w && rh == h ) return pixels;
      var padded = new Color[w * h];
      // A tightly packed sprite is trimmed to textureRect; this puts its pixels back at their
      // place in the full rect, leaving the trimmed margin transparent. The clamp keeps every
      // copied row inside the padded array.
      var offsetX = Mathf.Clamp( Mathf.RoundToInt( sprite.textureRectOffset.x ), 0, w - rw );
      var offsetY = Mathf.Clamp( Mathf.RoundToInt( sprite.textureRectOffset.y ), 0, h - rh );
      for ( var row = 0; row < rh; row++ ) Array.Copy( pixels, row * rw, padded, ( row + offsetY ) * w + offsetX, rw );
      return padded;
    }

    // One straight ink stroke with a soft edge, its width wandering along its length.
    private static void Stroke( Single[] mask, Single x0, Single y0, Single x1, Single y1, Single width, Single seed )
    {
      // The area scanned is the segment's bounds padded by the width plus 2 and kept on the sheet.
      var left = Mathf.Max( 0, Mathf.FloorToInt( Mathf.Min( x0, x1 ) - width - 2 ) );
      var right = Mathf.Min( SW - 1, Mathf.CeilToInt( Mathf.Max( x0, x1 ) + width + 2 ) );
      var top = Mathf.Max( 0, Mathf.FloorToInt( Mathf.Min( y0, y1 ) - width - 2 ) );
      var bottom = Mathf.Min( SH - 1, Mathf.CeilToInt( Mathf.Max( y0, y1 ) + width + 2 ) );
      var d = new Vector2( x1 - x0, y1 - y0 );
      // The floor keeps a zero-length stroke from dividing by zero; it draws as a dot.
      var lenSq = Mathf.Max( d.sqrMagnitude, 0.001f );

      for ( var y = top; y <= bottom; y++ )
        for ( var x = left; x <= right; x++ )
        {
          var p = new Vector2( x + 0.5f - x0, y + 0.5f - y0 );
          // Clamping the projection to the segment rounds the stroke's ends.
          var u = Mathf.Clamp01( Vector2.Dot( p, d ) / lenSq );
          var dist = ( p - d * u ).magnitude;
          var wob = width * (0.75f + 0.5f * Mathf.PerlinNoise( u * 4f + seed, seed * 0.37f )); // the wander
          // Coverage falls from full to none over 1.3 pixels at the edge.
          var cover = Mathf.Clamp01( (wob - dist) / 1.3f ); // a soft edge
          if ( cover <= 0 ) continue;
          var i = y * SW + x;
          mask[i] = Mathf.Max( mask[i], cover );
        }
    }
  }
}
