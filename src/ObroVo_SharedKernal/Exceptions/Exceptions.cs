/*
 * Exception types that carry a caller's message. EntityNullException always uses the fixed text
 * "Entity not found".
 */
namespace ObroVo_SharedKernal.Exceptions;

public class ValidException(string message) : Exception(message);

public class NotFoundException(string message) : Exception(message);

public class UnauthorizedException(string message) : Exception(message);

public class EntityNullException() : Exception("Entity not found");
