; Sample installer script served by the web services stand-in as the update's UrlSetupIss.
[Setup]
AppName=ElreRo
AppVersion=1.0.1.0
