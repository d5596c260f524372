/*
 * The ways a user can sign in: password, PIN, or card.
 */
namespace GalreVik.App.ViewModels;

public enum LoginMethod { Password, Pin, Card }
