namespace ObroVo_DTO.Auth;

public class SuperAdminFormDto;

public class NormalUserFormDto;

public class CompanyFormDto;

public class LogInFormDto;

public class LogInDto;
