namespace LanraVik.One.MessageLib.Messaging;

/// <summary>
/// These codes travel as numbers in responses, so both ends must agree on each value; add new codes
/// at the end rather than renumbering.
/// </summary>
public enum WSErrorType {
  /// <summary>
  /// Default error type.
  /// </summary>
  NOT_SET = -1,

  /// <summary>
  /// Use when the message format is incorrect, for example if the message can
  /// not be decoded.
  /// </summary>
  BAD_MESSAGE_FORMAT = 0,

  /// <summary>
  /// The message was not found.
  /// </summary>
  MESSAGE_NOT_FOUND = 1,

  /// <summary>
  /// The request message failed.
  /// </summary>
  REQUEST_FAILED = 2,

  /// <summary>
  /// There was a connection problem.
  /// </summary>
  CONNECTION_ERROR = 3,

  /// <summary>
  /// There was a internal error.
  /// </summary>
  INTERNAL_ERROR = 4,

  /// <summary>
  /// There is no messager handler registered to process the message.
  /// </summary>
  NO_MESSAGE_HANDLER_FOUND = 5,

  /// <summary>
  /// The service was not connected.
  /// </summary>
  NOT_CONNECTED = 6,

  /// <summary>
  /// The item requested was not found.
  /// </summary>
  ITEM_NOT_FOUND = 7,

  /// <summary>
  /// A general scan error.
  /// </summary>
  SCAN_ERROR = 8,

  /// <summary>
  /// The driver was not found.
  /// </summary>
  DRIVER_NOT_FOUND = 9,

  /// <summary>
  /// The device update was not found.
  /// </summary>
  DEVICE_UPDATE_NOT_FOUND = 10,

  /// <summary>
  /// The install of another driver is already in progress.
  /// </summary>
  INSTALL_ALREADY_IN_PROGRESS = 11,

  /// <summary>
  /// The package to install is not valid, for example it may not be a Cab
  /// file.
  /// </summary>
  INSTALL_PACKAGE_IS_INVALID = 12,

  /// <summary>
  /// The package to instll was no found.
  /// </summary>
  INSTALL_PACKAGE_NOT_FOUND = 13,

  /// <summary>
  /// A general failure occured while trying to start the iinstall.
  /// </summary>
  INSTALL_START_FAILED = 14,

  /// <summary>
  /// The device was not found.
  /// </summary>
  DEVICE_NOT_FOUND = 15,

  /// <summary>
  /// A reboot is required.
  /// </summary>
  REBOOT_REQUIRED = 16,

  /// <summary>
  /// The manufacturers were not found.
  /// </summary>
  MANUFACTURERS_NOT_FOUND = 17,

  /// <summary>
  /// Codes 18 to 20 have no summary; their meaning is set by the services that return them.
  /// </summary>
  MACHINE_INTELLIGENCE_UPDATE_FAILED = 18,

  USER_SETTINGS_ERROR = 19,

  /// <summary>
  /// Keep the values of existing codes fixed when adding new ones, even where a code looks
  /// obsolete, since peers built against the older list still send and read the old numbers.
  /// </summary>
  REMOTE_TRIGGER_NOT_TRIGGERED = 20,

  /// <summary>
  /// A critical service is not available or not ready
  /// </summary>
  SERVICE_NOT_READY = 21,

  GenericErrorResponse = 22,

  NonExistentError = 23,

  ServiceIntegrity = 24,

  Unknown = 25,
}
