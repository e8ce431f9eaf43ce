namespace ObroVo_DTO.ExportExcel;

public class ProductItemExcel;
