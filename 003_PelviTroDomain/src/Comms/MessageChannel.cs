/*
 * Channels a message can be sent through, and the statuses a message can carry.
 */
namespace PelviTro.Domain.Comms;

public enum MessageChannel { Sms, Email, WhatsApp }

public enum MessageStatus { Queued, Sent, Delivered, Failed }
