[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IDashboardDataService")]
public interface IDashboardDataService {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetDeniedData", ReplyAction="http://tempuri.org/IDashboardDataService/GetDeniedDataResponse")]
    string GetDeniedData(System.DateTime startDate, System.DateTime endDate);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetWeeklyDeniedData", ReplyAction="http://tempuri.org/IDashboardDataService/GetWeeklyDeniedDataResponse")]
    string GetWeeklyDeniedData();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetDeniedCountData", ReplyAction="http://tempuri.org/IDashboardDataService/GetDeniedCountDataResponse")]
    string GetDeniedCountData(System.DateTime startDate, System.DateTime endDate);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetMonthlyDeniedData", ReplyAction="http://tempuri.org/IDashboardDataService/GetMonthlyDeniedDataResponse")]
    string GetMonthlyDeniedData();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetLicenseExpirationData", ReplyAction="http://tempuri.org/IDashboardDataService/GetLicenseExpirationDataResponse")]
    string GetLicenseExpirationData();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDashboardDataService/GetStatus", ReplyAction="http://tempuri.org/IDashboardDataService/GetStatusResponse")]
    string GetStatus();
}
