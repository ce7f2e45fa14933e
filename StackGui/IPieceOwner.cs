/*
 * Lets an object that holds pieces be asked to remove one.
 */
namespace StackGui
{
    using StackLog;

    interface IPieceOwner
    {
        void removePiece(Piece pieceToRemove);
    }
}
