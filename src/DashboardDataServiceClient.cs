[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public class DashboardDataServiceClient : System.ServiceModel.ClientBase<IDashboardDataService>, IDashboardDataService {
    
    public DashboardDataServiceClient() {
    }
    
    public DashboardDataServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public DashboardDataServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DashboardDataServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public DashboardDataServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public string GetDeniedData(System.DateTime startDate, System.DateTime endDate) {
        return base.Channel.GetDeniedData(startDate, endDate);
    }
    
    public string GetWeeklyDeniedData() {
        return base.Channel.GetWeeklyDeniedData();
    }
    
    public string GetDeniedCountData(System.DateTime startDate, System.DateTime endDate) {
        return base.Channel.GetDeniedCountData(startDate, endDate);
    }
    
    public string GetMonthlyDeniedData() {
        return base.Channel.GetMonthlyDeniedData();
    }
    
    public string GetLicenseExpirationData() {
        return base.Channel.GetLicenseExpirationData();
    }
    
    public string GetStatus() {
        return base.Channel.GetStatus();
    }
}
