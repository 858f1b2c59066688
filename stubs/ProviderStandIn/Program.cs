// STAND-IN, NOT THE REAL PROVIDER. A local test server for the two messaging providers the
// 005 senders call: Twilio's Messages API (TwilioSmsSender: form POST to
// /2010-04-01/Accounts/{sid}/Messages.json with HTTP Basic auth) and the WhatsApp Cloud API
// (WhatsAppCloudSender: JSON POST to /{version}/{phoneNumberId}/messages with a bearer token).
// It sends nothing anywhere: it checks credentials and required fields, keeps what it received
// (GET /received, and JSON lines in StandIn:ReceivedFile when set) and answers in the providers'
// shapes. Start: dotnet run --project stubs/ProviderStandIn -- --urls http://127.0.0.1:5089
using PelviTro.Stubs.ProviderStandIn;

await ProviderStandInServer.Build(args).RunAsync();
