using PriteTro.Storage.Journal;

namespace PriteTro;

/// <summary>Итог одного прохода авторизованного аккаунта.</summary>
public sealed record PassResult(
    PassState State,
    DateTimeOffset? Next,
    int Fetched,
    int Waiting,
    int Failed,
    int Sent = 0,
    int Held = 0,
    int Checking = 0,
    int HeldHere = 0);
