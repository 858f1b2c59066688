namespace PelviTro.Application.Abstractions;

// Password hash/verify abstraction. Application defines the
// contract; the Infrastructure implementation provides it.
public interface IPasswordHasher
{
    // Produce a self-describing hash string (algorithm + params + salt + digest).
    string Hash(string password);

    // Verify a password against a stored hash string. False on any mismatch or a
    // malformed hash — never throws on a bad/foreign hash.
    bool Verify(string password, string hash);
}
