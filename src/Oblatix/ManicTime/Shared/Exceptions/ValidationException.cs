using Oblatix.ManicTime.Shared.Responses;

namespace Oblatix.ManicTime.Shared.Exceptions;

public class ValidationException(ValidationResponse response) : Exception(response.Error);
