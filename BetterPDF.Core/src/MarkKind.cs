/*
 * Names seven markup kinds, from highlights to locks.
 */
namespace BetterPDF.Core;

public enum MarkKind { Highlight, Note, Ink, Signature, Field, Favorite, Lock }
