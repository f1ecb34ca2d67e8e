using System;
namespace ElbeTec.UI;

internal static class TranceLayout {
  internal const float InfoFragmentHeaderWidth = 300f;
  internal const float InfoFragmentIconSize = 32f;
  internal const float InfoFragmentGap = 8f;
  // Fixed width keeps the right edge stable while digits change; fitting shrinks only text.
  internal const float InfoFragmentTextWidth = 260f;

  // Informational marks place primary actions at panel bottom and grow upward.
  // The review is the remaining flexible viewport. These feed every row and
  // panel position together so additional disclosure actions cannot collide.
  internal const float InfoDetailsTop = 350f;
  /// <summary>
  /// Index 0 is the top row and the last row always sits at -341, with rows 51 apart.
  /// </summary>
  internal static float InfoActionY(int index, int count) => -341f + (count - 1 - index) * 51;
  /// <summary>
  /// The notice always leaves room for at least 3 rows, so with 3 rows or fewer it stays at -181.
  /// </summary>
  internal static float InfoNoticeY(int count) => InfoActionY(0, Math.Max(3, count)) + 58f;
  /// <summary>
  /// The viewport ends 40 px above the notice: 491 for 3 rows, 389 for 5.
  /// </summary>
  internal static float InfoDetailsHeight(int count) => InfoDetailsTop - (InfoNoticeY(count) + 40f);
}
