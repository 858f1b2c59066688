// STAND-IN, NOT THE REAL CLINIC SERVER. A local test server for the sync client
// (005 HttpSyncPusher, 002 RemoteJoinService): it serves exactly the endpoints the client calls
// (/api/sync/version, /auth/login, /auth/refresh, /api/sync/push, /api/sync/changes,
// /api/sync/seat, /api/tenant/preconfig-profile[/applied]) for ONE clinic over its own SQLite
// file, doing the work with the project's own server-side classes (SyncApplier, EfChangeLog,
// EfRefreshTokenStore, EfIdempotencyStore, EfTenantGate, the IUserAuthenticator). Seats are
// counted in memory; access tokens are HS256 JWTs signed with a key made at each start.
// Start: dotnet run --project stubs/ClinicServer -- --urls http://127.0.0.1:5090
//   --ClinicServer:Database=clinic-server.db [--ClinicServer:ClinicId=<guid>] [--ClinicServer:Seats=5]
using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Stubs.ClinicServer;

// The user authenticator is the project's EfUserAuthenticator.
await ClinicServerStandIn.Build(args, db => new EfUserAuthenticator(db, new Pbkdf2PasswordHasher())).RunAsync();
